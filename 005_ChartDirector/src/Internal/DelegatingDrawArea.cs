/*
 * Provides a drawing area that hands color handling, registered shapes and resource loading to a
 * parent area, so content drawn here uses the parent's colors and resources. Its canvas is made
 * once, on demand, around the parent's canvas. mergeParent puts this area back onto the parent at
 * a given point and rotation.
 */
using System.IO;

namespace ChartDirector.Internal {
    internal class DelegatingDrawArea : DrawArea {
        private DrawArea parent;

        internal DelegatingDrawArea(DrawArea parentArea, int width, int height) {
            parent = parentArea;
            nw = new RenderState(this, parentArea.nw);
            setSize(width, height, -16777216);
        }

        internal override DrawCanvas makeCanvas() {
            // The canvas is made only on the first call and kept in ny, so later calls return the
            // same canvas.
            if (ny == null) {
                ny = new DrawCanvas(nw, parent.makeCanvas());
            }
            return ny;
        }

        /// <summary>
        /// Color requests are passed to the parent so color values here match the parent's.
        /// </summary>
        public override int getARGBColor(int color) {
            return parent.getARGBColor(color);
        }

        public override int getARGBColor(int red, int green, int blue) {
            return parent.getARGBColor(red, green, blue);
        }

        public override int adjustBrightness(int color, double brightness) {
            return parent.adjustBrightness(color, brightness);
        }

        internal override RegisteredShape getRegisteredShape(int id) {
            return parent.getRegisteredShape(id);
        }

        internal override object getResource(string name, bool flag) {
            return parent.getResource(name, flag);
        }

        internal override int dynamicColor() {
            return parent.dynamicColor();
        }

        internal override void freeColor(int color) {
            parent.freeColor(color);
        }

        internal override void mergeParent(int x, int y, double angle) {
            // The angle is reduced against 360 before the range tests below, and each 90-degree
            // range combines a7 and a8 with cos and sin in its own way; for example 135 takes the
            // second branch, giving offsetX = x - a7 * cos.
            angle = AngleMath.c(angle, 360.0);
            double cos = AngleMath.h(angle);
            double sin = AngleMath.i(angle);
            double offsetX;
            double offsetY;
            if (angle <= 90.0) {
                offsetX = (double)x;
                offsetY = (double)y + this.a7 * sin;
            }
            else if (angle <= 180.0) {
                offsetX = (double)x - this.a7 * cos;
                offsetY = (double)y + this.a7 * sin - this.a8 * cos;
            }
            else if (angle <= 270.0) {
                offsetX = (double)x - this.a7 * cos - this.a8 * sin;
                offsetY = (double)y - this.a8 * cos;
            }
            else {
                offsetX = (double)x - this.a8 * sin;
                offsetY = (double)y;
            }
            // The offset and reduced angle go to the parent's nw together with this area's nw.
            parent.nw.a(nw, offsetX, offsetY, angle);
        }

        internal override Stream loadResource(string name) {
            return parent.loadResource(name);
        }
    }
}
