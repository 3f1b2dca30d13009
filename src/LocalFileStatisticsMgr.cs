/*
 * Keeps per-day call counts for the client's services in memory, saves them as JSON files in a
 * record folder beside the application, and posts past days to a server. The static constructor
 * reloads today's file if one exists. SaveAPILog runs on a background task, counting a success or
 * error under a controller_action key. It starts a delayed save task unless one is running, and
 * that task writes the day's record a minute later. When the date changes, CheckAndGetCurrent
 * saves the old day, starts a fresh record and calls UploadAll, which posts each stored file not
 * dated today and deletes those the server accepts. ServerRoot, ClientID and ClientVersion are
 * read when records are created and uploaded.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalviNo.SocketClient
{
    public class LocalFileStatisticsMgr
    {
        /// <summary>
        /// LOCK_ITEM guards Current and the file write, CHECK_ITEM serialises adding keys, and
        /// TH_ITEM guards starting the save task.
        /// </summary>
        private static object LOCK_ITEM = new object();
        private static object CHECK_ITEM = new object();
        private static object TH_ITEM = new object();

        /// <summary>
        /// Set by every logged call and cleared by the save task just before it writes.
        /// </summary>
        private static bool needSaveLocal = false;
        private static Task backTask = null;

        static LocalFileStatisticsMgr()
        {
            //加载本地文件
            string recordPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "record");

            if (!Directory.Exists(recordPath))
            {
                Directory.CreateDirectory(recordPath);
            }

            // Files are named by date in yyyy-MM-dd form, the same form DayOperRecord.Date uses.
            string recordFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                string.Format("record/{0}.dat", DateTime.Now.ToString("yyyy-MM-dd")));

            if (File.Exists(recordFile))
            {
                lock (LOCK_ITEM)
                {
                    try
                    {
                        var content = File.ReadAllText(recordFile);
                        // An empty file leaves Current null, so CheckAndGetCurrent later creates a
                        // fresh record.
                        if(!string.IsNullOrEmpty(content))
                            Current = JsonConvert.DeserializeObject<DayOperRecord>(content);
                    }

                    catch (Exception ex)
                    {
                        SocketLogger.Info("加载本地埋点文件失败");
                        
                    }
                }
            }
            
        }

        public static string ServerRoot { get; set; }
        public static string ClientID { get; set; }
        public static string ClientVersion { get; set; }

        private static DayOperRecord Current { get; set; }

        private static DayOperRecord CheckAndGetCurrent()
        {
            // SaveLocalRecord takes LOCK_ITEM again on this thread, which C# lock allows because
            // monitors are reentrant.
            lock (LOCK_ITEM)
            {
                if (Current == null)
                {
                    Current = new DayOperRecord()
                    {
                        ClientID = ClientID,
                        ClientVersion = ClientVersion,
                        Date = DateTime.Now.ToString("yyyy-MM-dd")
                    };
                }
                else
                {
                    // Dates are compared as yyyy-MM-dd strings, so the first call after midnight
                    // rolls the record over.
                    if (Current.Date != DateTime.Now.ToString("yyyy-MM-dd"))
                    {
                        //更新当日记录
                        SaveLocalRecord();
                        //记录变更
                        Current = new DayOperRecord()
                        {
                            ClientID = ClientID,
                            ClientVersion = ClientVersion,
                            Date = DateTime.Now.ToString("yyyy-MM-dd")
                        };
                        // After the switch the previous day's file no longer matches Current.Date,
                        // so UploadAll posts it.
                        UploadAll();
                    }
                }
            }

            return Current;
        }

        public static void SaveAPILog(string controllerName, string actionName,bool isError=false)
        {
            Task.Factory.StartNew(() =>
            {
                // For example, "OrderService" and "GetOrder" give the key "OrderService_GetOrder".
                string actID = string.Format("{0}_{1}", controllerName, actionName);

                var current = CheckAndGetCurrent();

                lock (CHECK_ITEM)
                {
                    // The check and add run under CHECK_ITEM so concurrent tasks share one
                    // FunOperRecord per key.
                    if (!current.Records.ContainsKey(actID))
                    {
                        current.Records.TryAdd(actID, new FunOperRecord()
                        {
                            Controller = controllerName,
                            Action = actionName
                        });
                    }
                }

                var thisFunc = current.Records[actID];
                if(!isError)
                    thisFunc.AddOne();
                else
                    thisFunc.AddOneError();

                // Marks unsaved changes and makes sure a delayed save is pending.
                CheckBackThread();

            });
        }

        private static string PostRequest(string url, string data)
        {
            // Returns null when the post fails, after logging the URL and error.
            string responseFromServer = null;
            try
            {
                byte[] byteArray = Encoding.UTF8.GetBytes(data);
                System.Net.WebClient client = new System.Net.WebClient();
                client.Headers.Add("Content-Type", "application/json");
                client.Headers.Add("ContentLength", byteArray.Length.ToString());
                byte[] responseArray = client.UploadData(url, "POST", byteArray);
                responseFromServer = Encoding.UTF8.GetString(responseArray);
            }
            catch (Exception ex)
            {
                SocketLogger.Info("GetRequestError:" + url);
                SocketLogger.Info(ex.Message);
            }

            return responseFromServer;
        }

        public static void UploadAll()
        {
            Task.Factory.StartNew(() =>
            {
                string recordPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "record");

                if (Directory.Exists(recordPath))
                {
                    DirectoryInfo folder = new DirectoryInfo(recordPath);
                    FileInfo[] files = folder.GetFiles("*.dat");
                    foreach (var item in files)
                    {
                        try
                        {
                            var content = File.ReadAllText(item.FullName);
                            var obj = JsonConvert.DeserializeObject<DayOperRecord>(content);
                            if (obj == null)
                            {
                                continue;
                            }

                            // With Current null every file is uploaded; otherwise today's file is
                            // skipped so it can keep growing.
                            if (obj.Date != Current?.Date)
                            {
                                //需上传
                                UploadAPILog(obj);
                            }
                        }
                        catch (Exception ex)
                        {
                            SocketLogger.Info("read APILog file error:" + ex.Message);
                        }
                    }
                }
            });
        }

        private static void UploadAPILog(DayOperRecord record)
        {
            try
            {
                // A trailing slash on ServerRoot is trimmed so the path joins with a single slash;
                // a null ServerRoot throws and is logged by the catch.
                var url = ServerRoot.TrimEnd('/') + "/api/ClientLog/SaveAPILog";
                string postData = JsonConvert.SerializeObject(record);
                var resultStr = PostRequest(url, postData);

                if (!string.IsNullOrEmpty(resultStr))
                {
                    SocketLogger.Info("UploadAPILog return:" + resultStr);
                    var result = JsonConvert.DeserializeObject<JRResult>(resultStr);
                    // Only a reply with State true deletes the file; any other reply keeps it for
                    // the next UploadAll.
                    if (result.State)
                    {
                        //删除
                        DeleteLocalRecord(record);
                    }
                }
            }
            catch (Exception ex)
            {
                SocketLogger.Info("UploadAPILog error:" + ex.Message);
            }

        }

        /// <summary>
        /// The status is checked once without the lock for speed and again under TH_ITEM so two
        /// callers cannot both start a task.
        /// </summary>
        private static void CheckBackThread()
        {
            needSaveLocal = true;
            if (backTask != null)
            {
                if (backTask.Status == TaskStatus.Running)
                {
                    return;
                }
            }

            lock (TH_ITEM)
            {
                if (backTask != null)
                {
                    if (backTask.Status == TaskStatus.Running)
                    {
                        return;
                    }
                }

                backTask = Task.Factory.StartNew(() =>
                {
                    //借用Task线程
                    Thread.Sleep(1000 * 60);

                    // Calls logged during the one-minute wait are included, since the flag is read
                    // only after the sleep.
                    if (needSaveLocal)
                    {
                        needSaveLocal = false;
                        SaveLocalRecord();
                    }
                });
            }
        }

        private static void SaveLocalRecord()
        {
            lock (LOCK_ITEM)
            {
                try
                {
                    // If Current is null the resulting exception is caught and logged, and nothing
                    // is written.
                    string recordFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        string.Format("record/{0}.dat", Current.Date));

                    var content = JsonConvert.SerializeObject(Current);
                    File.WriteAllText(recordFile, content);
                }
                catch (Exception ex)
                {
                    SocketLogger.Info("SaveLocalRecordError:" + ex.Message);

                }
            }
        }

        /// <summary>
        /// Builds the path from the record's own date, so it removes the file UploadAll read.
        /// </summary>
        private static void DeleteLocalRecord(DayOperRecord record)
        {
            //删除
            string recordFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                          string.Format("record/{0}.dat", record.Date));
            if (File.Exists(recordFile))
            {
                File.Delete(recordFile);
            }
        }

    }

    /// <summary>
    /// One day's counters; Records is concurrent because several logging tasks read and add keys at
    /// once.
    /// </summary>
    public class DayOperRecord
    {
        public DayOperRecord()
        {
            Records = new ConcurrentDictionary<string, FunOperRecord>();
        }

        public string ClientID { get; set; }
        public string ClientVersion { get; set; }
        public string Date { get; set; }
        public ConcurrentDictionary<string, FunOperRecord> Records { get; set; }
    }

    public class FunOperRecord
    {
        /// <summary>
        /// Private, so Json.NET leaves it out of the saved file.
        /// </summary>
        private object LOCK_ITEM = new object();

        public string Controller { get; set; }
        public string Action { get; set; }
        public int Count { get; set; }
        
        public int ErrorCount { get; set; }

        public void AddOne()
        {
            lock (LOCK_ITEM)
            {
                // The lock keeps increments from parallel logging tasks from being lost.
                this.Count++;
            }
        }
        public void AddOneError()
        {
            lock(LOCK_ITEM)
            {
                this.ErrorCount++;
            }
        }
    }

    /// <summary>
    /// Shape of the server's upload reply; only State is read.
    /// </summary>
    class JRResult
    {
        public bool State { get; set; }
        public string Code { get; set; }
        public string Msg { get; set; }
        public object Data { get; set; }
    }

}
