using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace ChartDirector.Tests
{
    /// <summary>
    /// The web viewer (RazorChartViewer) over HTTP, against the running example
    /// (examples/WebViewerExample): the page with the chart image, its image map and the viewer's
    /// state, a partial update with a changed view port, and the image request.
    /// </summary>
    public class WebViewerTests : IClassFixture<WebViewerTests.ExampleServer>
    {
        // The example's chart: 640 x 400, plot area 550 x 320 at (60, 30); x from 0 to 99.
        private const string ItemDelimiter = "\u001E";
        private const string SubItemDelimiter = "\u001F";

        private readonly HttpClient client;

        public WebViewerTests(ExampleServer server)
        {
            client = server.Client;
        }

        [Fact]
        public async Task PageHoldsChartImageMapAndState()
        {
            string page = await client.GetStringAsync("/");

            Match img = Regex.Match(page, "<img id='chart1' src='data:image/png;base64,([^']+)' border='0px' usemap='#map_chart1'>");
            Assert.True(img.Success);
            AssertChartImage(Convert.FromBase64String(img.Groups[1].Value));

            // One area per point, the first at x = 0, y = 60 (y axis 0 .. 100).
            string map = Regex.Match(page, "<map id='map_chart1' name='map_chart1'>(.*?)</map>", RegexOptions.Singleline).Groups[1].Value;
            Assert.Equal(100, Regex.Matches(map, "<area ").Count);
            Assert.Contains("<area shape=\"rect\" coords=\"56,154,64,162\" title='x = 0: 60' />", map);

            // The state: the plot area as bounds, the image size, the page's settings and the full
            // range, every number in invariant form (the server runs in a German culture).
            string state = Regex.Match(page, "id='chart1_JsChartViewerState' name='chart1_JsChartViewerState' value='([^']*)'").Groups[1].Value;
            Assert.Equal(new HashSet<string> { "0*60", "1*30", "2*610", "3*350", "31*640", "32*400", "15*0.05",
                "24**x_min**0" + SubItemDelimiter + "x_max**99" }, new HashSet<string>(state.Split(ItemDelimiter[0])));
            Assert.Contains("<input type='hidden' id='chart1_callBackURL' name='chart1_callBackURL' value='/?cdLoopBack=1' />", page);
        }

        [Fact]
        public async Task PartialUpdateWithChangedViewPortAnswersNewImageAndState()
        {
            string state = "4*0.25" + ItemDelimiter + "6*0.5" + ItemDelimiter + "24**x_min**0" + SubItemDelimiter + "x_max**99";
            string answer = await client.GetStringAsync("/?cdPartialUpdate=chart1&chart1_JsChartViewerState=" + Uri.EscapeDataString(state));

            Match script = Regex.Match(answer, "^<body><!--CD_SCRIPT this.decodeState\\(\"([^\"]*)\"\\);imgBuffer.src=\"data:image/png;base64,([^\"]+)\";");
            Assert.True(script.Success);
            string[] items = script.Groups[1].Value.Split(ItemDelimiter[0]);
            Assert.Contains("4*0.25", items);
            Assert.Contains("6*0.5", items);
            Assert.Contains("2*610", items);

            byte[] image = Convert.FromBase64String(script.Groups[2].Value);
            AssertChartImage(image);
            string page = await client.GetStringAsync("/");
            string fullView = Regex.Match(page, "src='data:image/png;base64,([^']+)'").Groups[1].Value;
            Assert.NotEqual(fullView, script.Groups[2].Value);

            // The x axis now spans 24.75 .. 74.25: x = 25 sits 3 pixels right of the plot area's left.
            Assert.Contains("<area shape=\"rect\" coords=\"59,233,67,241\" title='x = 25: 35.04756' />", answer);
            Assert.EndsWith(" CD_MAP--></body>", answer);
        }

        [Fact]
        public async Task ImageRequestAnswersImageBytes()
        {
            using (HttpResponseMessage response = await client.GetAsync("/?cdDirectStream=chart1"))
            {
                Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
                Assert.Null(response.Content.Headers.ContentDisposition);
                AssertChartImage(await response.Content.ReadAsByteArrayAsync());
            }
        }

        [Fact]
        public async Task ImageRequestWithFilenameSetsContentDisposition()
        {
            // The helper sets the header through the response's header dictionary, whose values
            // are StringValues on ASP.NET Core.
            using (HttpResponseMessage response = await client.GetAsync("/?cdDirectStream=chart1&cdFilename=chart.png"))
            {
                Assert.Equal("inline", response.Content.Headers.ContentDisposition.DispositionType);
                Assert.Equal("chart.png", response.Content.Headers.ContentDisposition.FileName);
            }
        }

        // A PNG of the chart's size, with the unregistered mark (a yellow bar) at its bottom.
        private static void AssertChartImage(byte[] data)
        {
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4e, 0x47 }, data.Take(4).ToArray());
            using (Bitmap bitmap = new Bitmap(new MemoryStream(data)))
            {
                Assert.Equal(640, bitmap.Width);
                Assert.Equal(400, bitmap.Height);
                Assert.Equal(Color.FromArgb(255, 255, 0).ToArgb(), bitmap.GetPixel(5, 395).ToArgb());
            }
        }

        /// <summary>
        /// The example started from the test output folder (dotnet WebViewerExample.dll) on a free
        /// localhost port, in a German culture (decimal comma), until the tests end.
        /// </summary>
        public sealed class ExampleServer : IDisposable
        {
            private readonly Process process;

            public ExampleServer()
            {
                ProcessStartInfo start = new ProcessStartInfo("dotnet")
                {
                    WorkingDirectory = AppContext.BaseDirectory,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WebViewerExample.dll"));
                start.ArgumentList.Add("--urls");
                start.ArgumentList.Add("http://127.0.0.1:0");
                start.Environment["LANG"] = "de_DE.UTF-8";
                start.Environment["LC_ALL"] = "de_DE.UTF-8";

                TaskCompletionSource<string> listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                process = new Process { StartInfo = start };
                process.OutputDataReceived += (sender, line) =>
                {
                    Match match = Regex.Match(line.Data ?? "", @"Now listening on: (http://\S+)");
                    if (match.Success)
                        listening.TrySetResult(match.Groups[1].Value);
                };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (!listening.Task.Wait(TimeSpan.FromSeconds(60)))
                {
                    Dispose();
                    throw new InvalidOperationException("WebViewerExample did not start");
                }
                Client = new HttpClient { BaseAddress = new Uri(listening.Task.Result) };
            }

            public HttpClient Client { get; private set; }

            public void Dispose()
            {
                Client?.Dispose();
                process.Kill();
                process.WaitForExit();
                process.Dispose();
            }
        }
    }
}
