/*
 * Tests for the desktop building blocks: the busy guard of the async command and the folder-backed
 * promo slide library. A third test sends phone uploads over HTTP into the promo center, which
 * collects the usable ones. The last test runs inside a fully logged-in Till and drives the upload
 * session end to end.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DraviDex.Desktop;
using Xunit;

namespace DraviDex.Tests
{
    public class DesktopPartsTests
    {
        [Fact]
        public async Task AsyncCommandCannotRunAgainWhileRunning()
        {
            var gate = new TaskCompletionSource<bool>();
            int runs = 0;
            bool allowed = true;
            // Each run increments the counter and then waits on the gate, so the first execution
            // stays in flight until the test releases it.
            var command = new AsyncRelayCommand(async () => { runs++; await gate.Task; }, () => allowed);
            int changes = 0;
            command.CanExecuteChanged += (_, _) => changes++;
            command.Execute(null);
            // While the first run is pending, CanExecute is false and the second Execute is
            // ignored, which leaves runs at 1.
            Assert.False(command.CanExecute(null));
            command.Execute(null);
            gate.SetResult(true);
            // Yielding lets the command's continuation after the gate finish before the
            // assertions.
            await Task.Yield();
            Assert.Equal(1, runs);
            Assert.True(command.CanExecute(null));
            // CanExecuteChanged fires twice: once when the run starts and once when it ends.
            Assert.Equal(2, changes);
            allowed = false;
            // Once the run finishes, the supplied predicate still decides CanExecute.
            Assert.False(command.CanExecute(null));
        }

        [Fact]
        public void PromoSlidesAndIntervalPersist()
        {
            string root = TestSupport.NewFolder();
            string image = Path.Combine(TestSupport.NewFolder(), "a.png");
            File.WriteAllBytes(image, new byte[] { 1, 2 });
            var library = new PromoSlideLibrary(root);
            int changed = 0;
            library.Changed += (_, _) => changed++;
            var added = library.Add(image);
            library.SetIntervalSeconds(1);
            var reopened = new PromoSlideLibrary(root);
            // A second library over the same root sees the copied file, so slides persist on disk.
            Assert.Equal(added, Assert.Single(reopened.Files));
            // The requested interval of 1 second is raised to 3 before it is stored.
            Assert.Equal(3, reopened.IntervalSeconds);
            Assert.Throws<ArgumentException>(() => library.AddBytes("notes.txt", new byte[1]));
            // Removing a path outside the library, here the source image, is refused.
            Assert.Throws<ArgumentException>(() => library.Remove(image));
            library.Remove(added);
            // The reopened instance sees the removal made through the other one, so Files is not a
            // snapshot taken at construction.
            Assert.Empty(reopened.Files);
            // Changed fires for the add, the interval change and the remove: 3 events.
            Assert.Equal(3, changed);
        }

        [Fact]
        public async Task PhoneUploadsReachThePromoLibraryAndUnusableFilesAreSkipped()
        {
            using (var till = new Till())
            {
                var promos = new PromoCenterViewModel(till.Session.PromoSlideLibrary, till.Session.PromoUploads) { PollInterval = TimeSpan.FromMilliseconds(100) };
                var session = promos.CreatePhoneSessionAsync();
                await Task.Delay(300);
                // The upload URL is read as the second space-separated word of the status text
                // once the session has started.
                string url = promos.StatusText.Split(' ')[1];
                using (var http = new HttpClient())
                {
                    // All three posts must succeed at the HTTP level, but only the PNG should
                    // reach the slides.
                    foreach (var (name, type) in new[] { ("notes.txt", "text/plain"), ("IMG_0420.heic", "image/heic"), ("slide.png", "image/png") })
                    {
                        var form = new MultipartFormDataContent();
                        var part = new ByteArrayContent(new byte[] { 0x89, 0x50 });
                        part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(type);
                        form.Add(part, "file", name);
                        (await http.PostAsync(url, form)).EnsureSuccessStatusCode();
                    }
                }
                // Polls for up to 50 × 100 ms for the upload to be picked up.
                for (int i = 0; i < 50 && promos.Slides.Count == 0; i++) await Task.Delay(100);
                Assert.EndsWith("slide.png", Assert.Single(promos.Slides));
                // Disposing the view model ends the phone session, which lets the awaited task
                // complete.
                promos.Dispose();
                await session;
            }
        }
    }
}
