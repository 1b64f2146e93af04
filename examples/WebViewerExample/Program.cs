using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace WebViewerExample
{
    //
    // Serves one Razor page (Pages/Index) that shows an XY chart through RazorChartViewer and answers
    // the chart viewer's partial-update and image requests. It listens where --urls says.
    //
    public static class Program
    {
        public static void Main(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Services.AddRazorPages();
            WebApplication app = builder.Build();
            app.MapRazorPages();
            app.Run();
        }
    }
}
