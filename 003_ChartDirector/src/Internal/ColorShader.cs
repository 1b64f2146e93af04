namespace ChartDirector.Internal
{
    /// <summary>
    /// Gives a polygon face its fill colour when it is drawn, and frees that colour afterwards.
    /// </summary>
    internal interface ColorShader
    {
        int ComputeColor(Scene3D scene, DrawArea d, PolygonFace face);

        void ReleaseColor(DrawArea d, int color);
    }
}
