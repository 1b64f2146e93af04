/*
 * Paints the radial axis grid of a polar chart. DrawPolarLine strokes one radius and DrawPolarBand
 * fills between two radii, each on the DrawArea passed in. isComplete picks between the circular
 * path and a straight-edged polygon through the given angles. Polygon vertices lie at cx + r *
 * sin(θ), cy - r * cos(θ), so θ = 0 points straight up. Labels and marks share one background
 * setting, set in the constructor and in addMark.
 */
using System;

namespace ChartDirector
{
	/// <summary>
	/// The radial axis in a PolarChart.
	/// </summary>
	public class RadialAxis : Axis
	{
	//
	// Constructor - should only be called by the PolarChart object.
	//
	internal RadialAxis(BaseChart c, DrawArea d, ChartDirector.Internal.ValueFormatter co) :
		base(c, d, co)
	{
		// Marks added later through addMark get the same background pair as these labels.
		setLabelGap(0);
		TextBox t = setLabelStyle();
		t.setAlignment(Chart.Center);
		t.setBackground(unchecked((int)0xffff0000), unchecked((int)0xffff0001));
		setAutoScale(0, 0, 1);
	}

	//
	// Draws a polar line (a circle or a polygon) using the drawArea object
	//
	internal static void DrawPolarLine(DrawArea dest, int cx, int cy, int radius, double[] angles, 
		int lineColor, int lineWidth)
	{
		if ((lineColor == Chart.Transparent) || (lineWidth <= 0))
			return;

		if (isComplete(angles))
		{
			if (lineWidth == 1)
				dest.circle(cx, cy, radius, radius, lineColor, Chart.Transparent);
			else
			{
				// r and r + lineWidth - 1 span lineWidth pixels centred on radius; for radius 100
				// and width 4 they are 98 and 101.
				int r = radius - lineWidth / 2;
				dest.DrawRingPlain(cx, cy, r, r, r + lineWidth - 1, r + lineWidth - 1, lineColor, lineColor);
			}
		}
		else
		{
			// draws the lines
			double lastRadian = ChartDirector.Internal.ChartMath.k(angles[angles.Length - 1]);
			// Starting from the last angle's point makes the first segment join the last vertex to
			// the first, so the polygon closes without an extra step.
			double lastX = cx + radius * Math.Sin(lastRadian);
			double lastY = cy - radius * Math.Cos(lastRadian);
			for (int i = 0; i < angles.Length; ++i)
			{
				double radian = ChartDirector.Internal.ChartMath.k(angles[i]);
				double x = cx + radius * Math.Sin(radian);
				double y = cy - radius * Math.Cos(radian);

				// draw the next line segment
				dest.line(lastX, lastY, x, y, lineColor, lineWidth);

				// remember the previous end point
				lastX = x;
				lastY = y;
			}
		}
	}

	//
	// Fills a polar band between two radii using the drawArea object
	//
	internal static void DrawPolarBand(DrawArea dest, int cx, int cy, int r1, int r2, double[] angles, int fillColor)
	{
		if (fillColor == Chart.Transparent)
			return;

		if (isComplete(angles))
			dest.DrawRingPlain(cx, cy, r1, r1, r2, r2, fillColor, fillColor);
		else
		{
			double[] px = new double[4];
			double[] py = new double[4];

			// draws the lines
			double lastRadian = ChartDirector.Internal.ChartMath.k(angles[angles.Length - 1]);
			double lastSine = Math.Sin(lastRadian);
			double lastCosine = Math.Cos(lastRadian);
			px[0] = cx + r1 * lastSine;
			py[0] = cy - r1 * lastCosine;
			px[1] = cx + r2 * lastSine;
			py[1] = cy - r2 * lastCosine;

			for (int i = 0; i < angles.Length; ++i)
			{
				double radian = ChartDirector.Internal.ChartMath.k(angles[i]);
				double sine = Math.Sin(radian);
				double cosine = Math.Cos(radian);
				// Vertex order is previous inner, previous outer, current outer, current inner, so
				// each quadrilateral's edges run around its rim and never cross. Moving [3] to [0]
				// and [2] to [1] below keeps that order for the next sector.
				px[3] = cx + r1 * sine;
				py[3] = cy - r1 * cosine;
				px[2] = cx + r2 * sine;
				py[2] = cy - r2 * cosine;

				dest.polygon(px, py, fillColor, fillColor);

				// remember the previous end point
				px[0] = px[3];
				py[0] = py[3];
				px[1] = px[2];
				py[1] = py[2];
			}
		}
	}

	//
	// Checks if an array of angles is too short to form a polygon, in which case a full circle is drawn
	//
	private static bool isComplete(double[] angles)
	{
		return ChartDirector.Internal.ChartMath.a(angles) <= 2;
	}

	public override Mark addMark(double pos, int lineColor, string text, string font, double fontSize)
	{
		Mark m = base.addMark(pos, lineColor, text, font, fontSize);
		m.setBackground(unchecked((int)0xffff0000), unchecked((int)0xffff0001));
		return m;
	}
}
}
