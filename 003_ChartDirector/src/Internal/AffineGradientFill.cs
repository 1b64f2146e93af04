/*
 * Colours a 3D surface with a linear gradient. ComputeColor turns the start-to-end vector and the
 * surface normal into a second 2D point, then asks the drawing area for a linear lighting colour
 * between the mapped start and that point. ReleaseColor passes such a colour to freeColor.
 */
namespace ChartDirector.Internal
{
    internal class AffineGradientFill : ColorFill
    {
        internal AffineGradientFill(Point3D startPoint, Point3D endPoint, int[] colors)
        {
            this.startPoint = startPoint;
            this.endPoint = endPoint;
            this.colors = colors;
        }

        public int ComputeColor(CoordinateMapper mapper, DrawArea drawArea, SurfaceInfo surface)
        {
            double dx = (endPoint.qc - startPoint.qc);
            double dy = (endPoint.qd - startPoint.qd);
            double dz = (endPoint.qe - startPoint.qe);
            Point3D normal = surface.a();
            double crossX = ((dy * normal.qe) - (dz*normal.qd));
            double crossY = ((dz*normal.qc) - (dx*normal.qe));
            double dot = ((dx*crossX) + (dy*crossY));
            double cross = ((dx*crossY) - (dy*crossX));
            // For dx=1, dy=0, dz=0 and normal qc=0, qd=0, qe=1, the values are crossX=0,
            // crossY=-1, dot=0, cross=-1 and scale=-1, so the offset comes out as (1, 0).
            double scale = (cross/(((dx*dx) + (dy*dy))*((crossX*crossX) + (crossY*crossY))));
            double offsetX = ((((dx*cross) + (dy*dot))*scale));
            double offsetY = ((((-dx*dot) + (dy*cross))*scale));
            return drawArea.linearLightingColor(colors, surface.d, ((int) mapper.a(startPoint.qc)), ((int) mapper.c(startPoint.qd)), ((int) mapper.a((startPoint.qc + offsetX))), ((int) mapper.c((startPoint.qd + offsetY))));
        }

        public void ReleaseColor(DrawArea drawArea, int color)
        {
            drawArea.freeColor(color);
        }

        #region 字段

        private Point3D startPoint;

        private Point3D endPoint;

        private int[] colors;

        #endregion
    }
}
