/*
 * Update support. GetAppInfo asks the portal on a Task for the latest Windows version and stores
 * it in remote_version and remote_download_url. DownloadFile streams a file to disk on the calling
 * thread while reporting percent progress, and returns its MsgBase directly, with the saved path
 * as Message on success.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNor
{
    public static partial class Service
    {
        // 获取门户上的最新 Windows 版本及其下载地址
        public static void GetAppInfo(Action<MsgBase> action)
        {
            //使用Task进行异步操作
            Task.Factory.StartNew(() =>
            {
                string res = RestGETOffical(portal_offical + "app/version?platform=windows", "");

                try
                {
                    // A null body, a missing data node or an empty version all end in the catch
                    // and leave remote_version and remote_download_url unchanged. Either way,
                    // action is called once with the shared message.
                    JObject jObject = JsonConvert.DeserializeObject<JObject>(res);
                    string version = jObject["data"]["version"].ToString();
                    if (version == "")
                    {
                        throw new Exception();
                    }
                    remote_version = version;
                    remote_download_url = jObject["data"]["url"]?.ToString() ?? "";
                    message.Message = "";
                    message.State = MsgState.Susuccess;
                }
                catch
                {
                    message.Message = "版本信息获取失败";
                    message.State = MsgState.Error;
                }
                action(message);
            });
        }

        // 下载文件到 filePath，progress 回报下载百分比（0-100）
        public static MsgBase DownloadFile(string url, string filePath, Action<int> progress)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                // UseProxy = false skips the system proxy, which EnableSystemProxy may have
                // pointed at the local port.
                using (HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false }))
                using (HttpResponseMessage response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result)
                {
                    // A non-success HTTP status throws here and becomes the download-failure
                    // result.
                    response.EnsureSuccessStatusCode();
                    // Without a Content-Length, total is 0, so progress is reported as 0 at the
                    // first chunk and not again.
                    long total = response.Content.Headers.ContentLength ?? 0;
                    using (Stream input = response.Content.ReadAsStreamAsync().Result)
                    using (FileStream output = File.Create(filePath))
                    {
                        byte[] buffer = new byte[81920];
                        long done = 0;
                        int read, last = -1;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            done += read;
                            // Example: with total 200000 and reads that each fill the 81920-byte
                            // buffer, the reported values are 40, then 81, then 100. last starts
                            // at -1, so the first value is always reported and repeats are
                            // skipped.
                            int percent = total > 0 ? (int)(done * 100 / total) : 0;
                            if (percent != last)
                            {
                                last = percent;
                                progress(percent);
                            }
                        }
                    }
                }
                return new MsgBase { State = MsgState.Susuccess, Message = filePath };
            }
            catch (Exception)
            {
                // A failure after File.Create leaves whatever was already written at filePath; the
                // catch only builds the error result.
                return new MsgBase { State = MsgState.Error, Message = "安装程序下载失败" };
            }
        }
    }
}
