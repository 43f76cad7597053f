/*
 * Runs each job as the window's Drop handler does: a MainViewModel with the chosen mode and a
 * temporary output folder, then ProcessInputAsync on a file or address, then a look at what landed
 * in the folder. Inputs are made here with the libraries the app reads them with; web pages are
 * served from 127.0.0.1 by the test itself.
 */
using CocatApp.Models;
using CocatApp.ViewModels;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using Presentation = DocumentFormat.OpenXml.Presentation;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;

namespace CocatApp.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own work folder from the
    /// field below and Dispose removes it afterwards; nothing carries from one test to the next.
    /// </summary>
    public class ExtractionTests : IDisposable
    {
        // Over and under ImageFilter's 3000 bytes: only the first may be saved.
        private static readonly byte[] BigPng = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "big.png"));
        private static readonly byte[] SmallPng = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "small.png"));

        /// <summary>
        /// Inputs are written straight into this folder and outputs go to its out subfolder, so the
        /// one recursive delete in Dispose clears both.
        /// </summary>
        private readonly string _work = Directory.CreateTempSubdirectory("cocat").FullName;
        private string OutDir => Path.Combine(_work, "out");

        public void Dispose() => Directory.Delete(_work, true);

        /// <summary>
        /// Returns the view model so that a test can read StatusMessage and IsProcessing once the
        /// run has finished. The mode defaults to Both, so text and pictures are expected unless a
        /// test asks for less.
        /// </summary>
        private async Task<MainViewModel> Drop(string input, ExtractionMode mode = ExtractionMode.Both)
        {
            var viewModel = new MainViewModel { OutputDirectory = OutDir, SelectedMode = mode };
            await viewModel.ProcessInputAsync(input);
            return viewModel;
        }

        /// <summary>
        /// Fails unless exactly one .txt file landed, named with the given prefix, an underscore,
        /// eight digits, an underscore and six digits; for example, the prefix "book" requires
        /// "book_" followed by that digit pattern.
        /// </summary>
        private string[] TextLines(string prefix)
        {
            var txt = Assert.Single(Directory.GetFiles(OutDir, "*.txt"));
            Assert.Matches($"^{prefix}_\\d{{8}}_\\d{{6}}\\.txt$", Path.GetFileName(txt));
            return File.ReadAllLines(txt);
        }

        /// <summary>
        /// Fails if no picture or more than one picture was saved. This is how each test proves
        /// that SmallPng was dropped while BigPng was kept.
        /// </summary>
        private string SavedPicture() =>
            Path.GetFileName(Assert.Single(Directory.GetFiles(OutDir), f => !f.EndsWith(".txt")));

        /// <summary>
        /// The empty paragraph should be skipped by the IsNullOrWhiteSpace check, and the table
        /// cell's paragraph should keep its place between the other two paragraphs.
        /// </summary>
        private string MakeWord()
        {
            string path = Path.Combine(_work, "report.docx");
            using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                var main = doc.AddMainDocumentPart();
                main.Document = new Wordprocessing.Document(new Wordprocessing.Body(
                    new Wordprocessing.Paragraph(new Wordprocessing.Run(new Wordprocessing.Text("はじめに"))),
                    new Wordprocessing.Paragraph(),
                    new Wordprocessing.Table(new Wordprocessing.TableRow(new Wordprocessing.TableCell(
                        new Wordprocessing.Paragraph(new Wordprocessing.Run(new Wordprocessing.Text("表の中")))))),
                    new Wordprocessing.Paragraph(new Wordprocessing.Run(new Wordprocessing.Text("おわり")))));
                // The small picture is added first. If a skipped picture advanced the counter, the
                // big one would be saved as word_img_2 rather than word_img_1.
                main.AddImagePart(ImagePartType.Png).FeedData(new MemoryStream(SmallPng));
                main.AddImagePart(ImagePartType.Png).FeedData(new MemoryStream(BigPng));
            }
            return path;
        }

        [Fact]
        public async Task ExcelWorkbookGivesSheetsRowsAndLargePicture()
        {
            string path = Path.Combine(_work, "book.xlsx");
            using (var workbook = new XLWorkbook())
            {
                var sales = workbook.AddWorksheet("Sales");
                sales.Cell("A1").Value = "品名";
                sales.Cell("C1").Value = "数量";
                sales.Cell("A2").Value = "りんご";
                sales.Cell("C2").Value = 3;
                // The small picture is added before the big one. The expected name carries the
                // sheet name and index 1, so the dropped picture must not use up a number.
                sales.AddPicture(new MemoryStream(SmallPng)).MoveTo(sales.Cell("E1"));
                sales.AddPicture(new MemoryStream(BigPng)).MoveTo(sales.Cell("E5"));
                workbook.AddWorksheet("Notes").Cell("B2").Value = "メモ";
                workbook.SaveAs(path);
            }

            await Drop(path);

            // The sheet headers come first, and the empty column B adds no extra tab between the
            // two filled cells.
            Assert.Equal(new[] { "--- Sheet: Sales ---", "品名\t数量", "りんご\t3", "--- Sheet: Notes ---", "メモ" }, TextLines("book"));
            Assert.Equal("excel_Sales_img_1.png", SavedPicture());
        }

        [Fact]
        public async Task WordDocumentGivesParagraphsInOrderAndLargePicture()
        {
            await Drop(MakeWord());

            Assert.Equal(new[] { "はじめに", "表の中", "おわり" }, TextLines("report"));
            Assert.Equal("word_img_1.png", SavedPicture());
        }

        [Fact]
        public async Task PowerPointDeckGivesSlidesInListOrderAndLargePicture()
        {
            string path = Path.Combine(_work, "deck.pptx");
            using (var deck = PresentationDocument.Create(path, DocumentFormat.OpenXml.PresentationDocumentType.Presentation))
            {
                var presentationPart = deck.AddPresentationPart();
                var slideIds = new Presentation.SlideIdList();
                presentationPart.Presentation = new Presentation.Presentation(slideIds);
                // Slide 1 gets the small picture and slide 2 the big one. The expected
                // pptx_slide2_img_1 therefore shows that the slide number follows the list
                // position, while the picture index counts only saved pictures across the whole
                // deck.
                var texts = new[] { new[] { "表紙", "副題" }, new[] { "まとめ" } };
                for (int i = 0; i < texts.Length; i++)
                {
                    var slidePart = presentationPart.AddNewPart<SlidePart>();
                    slidePart.Slide = new Presentation.Slide(new Presentation.CommonSlideData(new Presentation.ShapeTree(
                        new Presentation.Shape(new Presentation.TextBody(texts[i].Select(t =>
                            new Drawing.Paragraph(new Drawing.Run(new Drawing.Text(t)))))))));
                    slidePart.AddImagePart(ImagePartType.Png).FeedData(new MemoryStream(i == 0 ? SmallPng : BigPng));
                    // The relationship id links the list entry to its slide part. The extractor
                    // follows this link through GetPartById and walks the slides in list order.
                    slideIds.Append(new Presentation.SlideId { Id = (uint)(256 + i), RelationshipId = presentationPart.GetIdOfPart(slidePart) });
                }
            }

            await Drop(path);

            Assert.Equal(new[] { "--- Slide 1 ---", "表紙", "副題", "--- Slide 2 ---", "まとめ" }, TextLines("deck"));
            Assert.Equal("pptx_slide2_img_1.png", SavedPicture());
        }

        [Fact]
        public async Task PdfGivesPagesTopToBottomWithHeadingSetApartAndLargePicture()
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            var first = builder.AddPage(PageSize.A4);
            // The body is drawn before the heading above it, so only sorting by Y puts it second.
            first.AddText("The body text of the first page", 12, new PdfPoint(50, 600), font);
            first.AddText("Heading", 24, new PdfPoint(50, 750), font);
            // The small and big pictures sit on page 1, so the one saved picture is named after
            // page 1 with index 1.
            first.AddPng(SmallPng, new PdfRectangle(50, 300, 90, 340));
            first.AddPng(BigPng, new PdfRectangle(50, 100, 250, 300));
            builder.AddPage(PageSize.A4).AddText("Second page", 12, new PdfPoint(50, 700), font);
            string path = Path.Combine(_work, "paper.pdf");
            File.WriteAllBytes(path, builder.Build());

            await Drop(path);

            // The body line has far more letters at 12 points than the seven letters of Heading at
            // 24, so the body size is 12. Because the heading is larger, a blank line precedes it.
            // Page 2 has a single size, so it gets no blank line.
            Assert.Equal(new[] { "--- Page 1 ---", "", "Heading", "The body text of the first page", "--- Page 2 ---", "Second page" }, TextLines("paper"));
            Assert.Equal("pdf_p1_img_1.png", SavedPicture());
        }

        /// <summary>
        /// The TCP probe binds to port 0 to get a free port from the system and then releases it,
        /// so that HttpListener can take that port.
        /// </summary>
        private static HttpListener Serve(Dictionary<string, (string type, byte[] body)> files, Task? gate = null)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The background loop answers each request by its path, or with 404 when the path is
            // unknown, and keeps running until the listener stops.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // The request is accepted first and then held open until the gate completes,
                    // which leaves the client waiting for its response.
                    if (gate != null) await gate;
                    if (files.TryGetValue(context.Request.Url!.AbsolutePath, out var file))
                    {
                        context.Response.ContentType = file.type;
                        await context.Response.OutputStream.WriteAsync(file.body);
                    }
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public async Task WebPageGivesVisibleTextAndLargePicture()
        {
            // The title lies outside the body, and style, script and noscript are skipped, so only
            // the two paragraphs remain. The &amp; entity is decoded. /missing.png returns 404 and
            // is skipped. small.png resolves to /news/small.png and is saved but then rejected.
            // ../img/photo has no extension, so its image/png content type gives it the png
            // extension.
            string page = "<html><head><title>題名</title><style>p{color:red}</style></head><body>" +
                "<p>最初の段落 &amp; 続き</p><script>var hidden = 1;</script><noscript>JS off</noscript>" +
                "<p>二番目の段落</p><img src='/missing.png'><img src='small.png'><img src='../img/photo'></body></html>";
            using var server = Serve(new()
            {
                ["/news/item42"] = ("text/html; charset=utf-8", Encoding.UTF8.GetBytes(page)),
                ["/news/small.png"] = ("image/png", SmallPng),
                ["/img/photo"] = ("image/png", BigPng),
            });

            var viewModel = await Drop(server.Prefixes.First() + "news/item42");

            Assert.StartsWith("抽出が完了しました！", viewModel.StatusMessage);
            Assert.Equal(new[] { "最初の段落 & 続き", "二番目の段落" }, TextLines("127.0.0.1_item42"));
            Assert.Equal("web_img_1.png", SavedPicture());
        }

        [Fact]
        public async Task WebAddressNothingAnswersReportsError()
        {
            // Nothing answers at this address after Close, so the page download fails. The output
            // folder already exists by then, and the failure must leave it empty.
            var server = Serve(new());
            string address = server.Prefixes.First() + "page";
            server.Close();

            var viewModel = await Drop(address);

            Assert.StartsWith("エラーが発生しました:\n", viewModel.StatusMessage);
            Assert.Empty(Directory.GetFiles(OutDir));
        }

        [Fact]
        public async Task ModeChoosesTextOrPictures()
        {
            string path = MakeWord();

            await Drop(path, ExtractionMode.TextOnly);
            Assert.Single(Directory.GetFiles(OutDir, "*.txt"));
            Assert.Empty(Directory.GetFiles(OutDir, "*.png"));

            // The output folder is cleared between the two runs, so the second assertion sees only
            // the ImageOnly run's files.
            Directory.Delete(OutDir, true);
            await Drop(path, ExtractionMode.ImageOnly);
            // ImageOnly must produce the one big picture and no text file at all.
            Assert.Equal("word_img_1.png", Path.GetFileName(Assert.Single(Directory.GetFiles(OutDir))));
        }

        [Fact]
        public async Task BlankFolderFallsBackToDesktopFolder()
        {
            // The Desktop folder is looked up under HOME, so the run writes below this test's folder.
            string? home = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", _work);
            // The Desktop folder is created in advance, so the fallback path has a place to land
            // under the redirected HOME.
            Directory.CreateDirectory(Path.Combine(_work, "Desktop"));
            try
            {
                // A folder of only whitespace counts as blank and should fall back to the Desktop
                // output folder.
                var viewModel = new MainViewModel { OutputDirectory = " ", SelectedMode = ExtractionMode.TextOnly };
                await viewModel.ProcessInputAsync(MakeWord());
                Assert.Single(Directory.GetFiles(Path.Combine(_work, "Desktop", "COCAT-FGX_Output"), "report_*.txt"));
            }
            finally
            {
                // HOME is restored even if an assertion fails, so later tests see the real value.
                Environment.SetEnvironmentVariable("HOME", home);
            }
        }

        [Fact]
        public async Task UnsupportedInputWritesNothing()
        {
            // A .txt input has no extractor, so the run must end with IsProcessing cleared and
            // nothing written.
            string path = Path.Combine(_work, "notes.txt");
            File.WriteAllText(path, "plain");

            var viewModel = await Drop(path);

            Assert.Equal("未対応のファイル形式またはURLです。", viewModel.StatusMessage);
            Assert.False(viewModel.IsProcessing);
            Assert.Empty(Directory.GetFiles(OutDir));
        }

        [Fact]
        public async Task BrokenFileReportsReadersMessage()
        {
            string path = Path.Combine(_work, "broken.pptx");
            // The file has a .pptx name but is not a zip, so PresentationDocument.Open throws. The
            // extractor catches this and turns it into an error status that carries a non-empty
            // message after the newline.
            File.WriteAllText(path, "not a zip");

            var viewModel = await Drop(path);

            Assert.Matches("^エラーが発生しました:\n.+", viewModel.StatusMessage);
            Assert.Empty(Directory.GetFiles(OutDir));
        }

        [Fact]
        public async Task SecondDropWhileBusyIsIgnored()
        {
            var release = new TaskCompletionSource();
            // The gate holds the page's answer until release completes, which keeps the first run
            // busy.
            using var server = Serve(new() { ["/slow"] = ("text/html", Encoding.UTF8.GetBytes("<p>遅いページ</p>")) }, release.Task);
            var viewModel = new MainViewModel { OutputDirectory = OutDir };

            // This call is not awaited. It stays suspended while waiting for the gated download,
            // so the Word drop that follows arrives while the first run is still busy.
            Task first = viewModel.ProcessInputAsync(server.Prefixes.First() + "slow");
            await viewModel.ProcessInputAsync(MakeWord());
            Assert.True(viewModel.IsProcessing);
            Assert.Equal("処理中...", viewModel.StatusMessage);

            // Once the gate is released, the first run finishes. The single text file comes from
            // the web page, which shows that the ignored Word drop wrote nothing.
            release.SetResult();
            await first;
            Assert.Equal(new[] { "遅いページ" }, TextLines("127.0.0.1_slow"));
        }
    }
}
