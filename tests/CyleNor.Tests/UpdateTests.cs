/*
 * Checks the update flow against the shared portal fixture. GetAppInfo must fill in the remote
 * version and the installer link, and it must report an error when no server answers. DownloadFile
 * must save the same bytes that the link serves and end its progress at 100, and it must report an
 * error for a missing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace CyleNor.Tests
{
    [Collection("Portal")]
    public class UpdateTests
    {
        private readonly PortalFixture fixture;

        public UpdateTests(PortalFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void GetAppInfoSetsThePortalsVersionAndLink()
        {
            // Clearing these first proves that the values asserted below come from this call.
            Service.remote_version = "";
            Service.remote_download_url = "";

            MsgBase msg = Wait.For(Service.GetAppInfo);

            Assert.Equal(MsgState.Susuccess, msg.State);
            Assert.Equal("9.9.0", Service.remote_version);
            Assert.Equal(Service.portal_offical + "download/CyleNor-Setup-9.9.0.exe", Service.remote_download_url);
        }

        [Fact]
        public void GetAppInfoAnswersErrorWhenThePortalIsUnreachable()
        {
            // Binding port 0 reserves a free port, and stopping the listener leaves nothing there,
            // so the connection is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string portal = Service.portal_offical;
            Service.portal_offical = "http://127.0.0.1:" + port + "/";
            try
            {
                Assert.Equal(MsgState.Error, Wait.For(Service.GetAppInfo).State);
            }
            finally
            {
                // Restored so that later tests in the collection reach the test portal again.
                Service.portal_offical = portal;
            }
        }

        [Fact]
        public async Task DownloadFileFetchesTheInstallerBehindTheLink()
        {
            // Run first so that remote_download_url is filled in.
            Wait.For(Service.GetAppInfo);
            // Nothing creates the parent folder beforehand, so success depends on DownloadFile
            // creating it.
            string file = Path.Combine(Path.GetTempPath(), "cylenor-update-" + Guid.NewGuid().ToString("N"), "setup.exe");
            var progress = new List<int>();

            MsgBase msg = Service.DownloadFile(Service.remote_download_url, file, progress.Add);

            Assert.Equal(MsgState.Susuccess, msg.State);
            // A separate HttpClient download of the same link gives the expected bytes.
            byte[] expected = await new HttpClient().GetByteArrayAsync(Service.remote_download_url);
            Assert.Equal(expected, File.ReadAllBytes(file));
            Assert.Equal(100, progress[progress.Count - 1]);
            Directory.Delete(Path.GetDirectoryName(file), true);
        }

        [Fact]
        public void DownloadFileAnswersErrorForABrokenLink()
        {
            string file = Path.Combine(Path.GetTempPath(), "cylenor-update-" + Guid.NewGuid().ToString("N") + ".exe");

            MsgBase msg = Service.DownloadFile(Service.portal_offical + "download/missing.exe", file, p => { });

            Assert.Equal(MsgState.Error, msg.State);
            File.Delete(file);
        }
    }
}
