/*
 * Talks to an HTTP integration API: each call builds its endpoint by appending a path to one
 * stored base URL, sends a bearer token from one stored authorization record, and accepts the
 * server only if the last certificate in its chain has a hash equal to a fixed constant. A bulk
 * load runs as BulkInsert, which uploads a gzip file as multipart form data through
 * PostBulkFileUpload, finds the server's reference for that file, then has PostBulkInsertAsync
 * start the server-side insert and poll an await endpoint until the reported total elapsed time
 * becomes non-zero. IntegrationCommitAsync follows the same start-then-poll pattern for the
 * commit, while Delete, Purge and Rollback are single JSON posts through PostSimple. Progress, log
 * lines, current-task queries and scheduler task lists reach the host only through the four
 * events. SetIntegrationApiUrl and SetAuthorization must run before any request, Ready reports
 * whether they have, and ClearData undoes both.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace VELVOVIK2017
{
    /// <summary>
    /// Holds one base URL and one authorization record that every request reads at send time, so
    /// changing either between calls changes where and as whom later requests go. The class raises
    /// events instead of returning status detail, so a host that subscribes to nothing gets no logs
    /// or progress at all.
    /// </summary>
    class TIntegrationApiClient
    {
        /// <summary>
        /// Compared with GetCertHashString() of the last chain element in all three certificate
        /// callbacks; string == is ordinal and case-sensitive, so the constant's letter case must
        /// match what GetCertHashString produces or every connection is refused.
        /// </summary>
        private const string cSchedulerRootCertSHA1Hash = "DAC9024F54D8F6DF94935FB1732638CA6AD77C13";


        /// <summary>
        /// TenantGuid goes into the scheduler request and is checked by Ready; SecurityToken is
        /// sent as the bearer token on every request; ClearData blanks all three properties on this
        /// same instance.
        /// </summary>
        protected class TIntegrationApiAuthorization
        {
            public string TenantGuid { get; set; }
            public string SecurityToken { get; set; }
            public DateTime SecurityTokenExpirationTime { get; set; }
        }

        /// <summary>
        /// FileInfo lists the files the server accepted; BulkInsert picks the entry whose
        /// UploadFileName equals the local file name and passes its Reference on to
        /// BulkInsertAsync.
        /// </summary>
        protected class TIntegrationApiBulkFileUploadResponse : TIntegrationApiResponse
        {
            public IEnumerable<TSchedulerApiBulkFileUploadFileInfo> FileInfo { get; set; }
        }
        /// <summary>
        /// Serialized by Json.NET with the property names as JSON keys, so renaming a property
        /// changes the wire format.
        /// </summary>
        protected class TIntegrationApiBulkInsertAsyncRequest
        {
            public string TenantGuid { get; set; }
            public string IntegrationGuid { get; set; }
            public string UpdateReference { get; set; }
            public string BulkFileUploadReference { get; set; }
        }
        /// <summary>
        /// A non-empty Exception aborts the insert; otherwise AwaitReference is the handle that
        /// PostBulkInsertAsync polls with.
        /// </summary>
        protected class TIntegrationApiBulkInsertAsyncResponse
        {
            public string Exception { get; set; }
            public string AwaitReference { get; set; }
        }
        protected class TIntegrationApiBulkInsertAwaitRequest
        {
            public string AwaitReference { get; set; }
        }
        /// <summary>
        /// Returned on each poll; while the server job runs Elapsed_Total is zero, and the first
        /// non-zero value is taken as completion, after which Count_RecordsInPost feeds the
        /// progress count.
        /// </summary>
        protected class TIntegrationApiBulkInsertAwaitResponse
        {
            public string Exception { get; set; }
            public TimeSpan Elapsed_SqlConnectionOpen { get; set; }
            public TimeSpan Elapsed_Total { get; set; }

            public string TableName { get; set; }
            public int Count_RecordsInPost { get; set; }
            public int Count_RecordsToBeActivatedBefore { get; set; }
            public int Count_RecordsToBeActivatedAfter { get; set; }
            public TimeSpan Elapsed_LoadDataTable { get; set; }
            public TimeSpan Elapsed_WriteToServer { get; set; }
            public TimeSpan Elapsed_CheckIn { get; set; }
        }
        /// <summary>
        /// CurrentTasks comes from the OnGetCurrentUpdateTasks handlers and LocalTime is the local
        /// clock as hours and minutes, for example "14:05".
        /// </summary>
        protected class TIntegrationApiCheckSchedulerRequest
        {
            public string TenantGuid { get; set; }
            public string ComputerName { get; set; }
            public List<TCurrentUpdateTask> CurrentTasks { get; set; }
            public string LocalTime { get; set; }
        }
        /// <summary>
        /// When Tasks holds at least one entry the list is passed unchanged to OnUpdateTasks
        /// handlers.
        /// </summary>
        protected class TIntegrationApiCheckSchedulerResponse
        {
            public string Exception { get; set; }
            public List<TSchedulerUpdateTask> Tasks { get; set; }
        }
        protected class TIntegrationApiCommitAsyncRequest
        {
            public string TenantGuid { get; set; }
            public string IntegrationGuid { get; set; }
            public string UpdateReference { get; set; }
        }
        /// <summary>
        /// Same contract as the bulk insert start response: Exception or an AwaitReference to poll
        /// CommitAwait with.
        /// </summary>
        protected class TIntegrationApiCommitAsyncResponse
        {
            public string Exception { get; set; }
            public string AwaitReference { get; set; }
        }
        protected class TIntegrationApiCommitAwaitRequest
        {
            public string AwaitReference { get; set; }
        }
        /// <summary>
        /// Elapsed_Total turning non-zero marks the end of the commit; Count_RecordsLiveAfter is
        /// only logged against the local count.
        /// </summary>
        protected class TIntegrationApiCommitAwaitResponse
        {
            public string Exception { get; set; }
            public int Count_RecordsLiveAfter { get; set; }
            public int Count_RecordsLiveBefore { get; set; }
            public int Count_RecordsToBeActivated { get; set; }
            public int Count_RecordsToBeDeleted { get; set; }
            public TimeSpan Elapsed_SqlConnectionOpen { get; set; }
            public TimeSpan Elapsed_ExecuteProcedure { get; set; }
            public TimeSpan Elapsed_Total { get; set; }
        }
        /// <summary>
        /// RusIds carries the ids to delete, copied from the caller's HashSet.
        /// </summary>
        protected class TIntegrationApiDeleteRequest
        {
            public string TenantGuid { get; set; }
            public string IntegrationGuid { get; set; }
            public string UpdateReference { get; set; }
            public string[] RusIds { get; set; }
        }
        protected class TIntegrationApiDeleteResponse
        {
            public string Exception { get; set; }
            public int Count_IdsInPost { get; set; }
            public int Count_RecordsToBeDeletedBefore { get; set; }
            public int Count_RecordsToBeDeletedAfter { get; set; }
            public TimeSpan Elapsed_LoadDataTable { get; set; }
            public TimeSpan Elapsed_WriteToServer { get; set; }
            public TimeSpan Elapsed_CheckIn { get; set; }
        }
        protected class TIntegrationApiPurgeIntegrationRequest
        {
            public string TenantGuid { get; set; }
            public string IntegrationGuid { get; set; }
            public string UpdateReference { get; set; }
        }
        /// <summary>
        /// Adds the procedure timing to the shared Exception and timing fields; only Exception is
        /// read.
        /// </summary>
        protected class TIntegrationApiPurgeIntegrationResponse : TIntegrationApiResponse
        {
            public TimeSpan Elapsed_ExecuteProcedure { get; set; }
        }
        protected class TIntegrationApiRollbackRequest
        {
            public string TenantGuid { get; set; }
            public string IntegrationGuid { get; set; }
            public string UpdateReference { get; set; }
        }
        /// <summary>
        /// Base shape for responses whose only checked field is Exception; Rollback deserializes
        /// into it directly.
        /// </summary>
        protected class TIntegrationApiResponse
        {
            public string Exception { get; set; }
            public TimeSpan Elapsed_SqlConnectionOpen { get; set; }
            public TimeSpan Elapsed_Total { get; set; }
        }


        private string mIntegrationApiUrl = "";
        /// <summary>
        /// Created once and never replaced; SetAuthorization and ClearData change its properties in
        /// place.
        /// </summary>
        private TIntegrationApiAuthorization mAuthorization = new TIntegrationApiAuthorization();

        /// <summary>
        /// Raised with a reference, status, fail reason and record counts; null counts accompany a
        /// failure message.
        /// </summary>
        public event EventHandler<TIntegrationApiProgressInfoEventArgs> OnProgressInfo;
        /// <summary>
        /// Raised by CheckScheduler so the host can fill in the tasks it is running before the
        /// scheduler is contacted.
        /// </summary>
        public event EventHandler<TGetCurrentUpdateTasksEventArgs> OnGetCurrentUpdateTasks;
        public event EventHandler<TLogEventArgs> OnLog;
        public event EventHandler<TSchedulerUpdateTasksEventArgs> OnUpdateTasks;


        /// <summary>
        /// Writes the gzip copy next to the source as "&lt;name&gt;.gz". File.Create truncates any
        /// existing file with that name. Hidden files and files that already end in ".gz" are not
        /// compressed; their own path is returned.
        /// </summary>
        public string CompressFile(FileInfo aUncompressedFileInfo)
        {
            var lCompressedFilePath = aUncompressedFileInfo.FullName + ".gz";

            FireLogEvent(TLogLevelEnum.Debug, String.Format("Compress to file, gzfilepath=\"{0}\"", lCompressedFilePath));

            // The source is opened before the attribute check, so a missing or locked file throws
            // here even when it would not be compressed.
            using (FileStream lSourceFileStream = aUncompressedFileInfo.OpenRead())
            {
                // Both conditions must hold to compress: not hidden, and the extension is not
                // ".gz"; Extension keeps its dot and is compared case-sensitively.
                if ((File.GetAttributes(aUncompressedFileInfo.FullName)
                        & FileAttributes.Hidden) != FileAttributes.Hidden
                && aUncompressedFileInfo.Extension != ".gz")
                {
                    using (FileStream lTargetFileStream = File.Create(lCompressedFilePath))
                    {
                        using (GZipStream lCompressionStream = new GZipStream(lTargetFileStream, CompressionMode.Compress))
                        {
                            lSourceFileStream.CopyTo(lCompressionStream);
                        }

                        // The GZipStream was disposed just above, which flushes the gzip trailer
                        // and closes the target stream, so the new FileInfo reads the finished
                        // size.
                        FireLogEvent(TLogLevelEnum.Debug, String.Format("Compressed {0} from {1} to {2} bytes.", aUncompressedFileInfo.Name, aUncompressedFileInfo.Length.ToString(), new FileInfo(lCompressedFilePath).Length.ToString()));
                    }
                }
                else
                {
                    // Returning the input path lets callers treat both branches alike and upload
                    // whatever path comes back.
                    lCompressedFilePath = aUncompressedFileInfo.FullName;
                }
            }

            return lCompressedFilePath;
        }
        /// <summary>
        /// Buffers a complete multipart body in memory, writes it to the request in 10 KB chunks
        /// while estimating progress, then returns the parsed response, or null when the server
        /// answers with an empty body. WebExceptions are logged with the response body and
        /// rethrown.
        /// </summary>
        protected TIntegrationApiBulkFileUploadResponse PostBulkFileUpload(string aIntegrationGuid, string aUpdateReference, string aFilePath, int aRecordCount, int aDone, int aTotal)
        {
            var lBuilder = new UriBuilder(mIntegrationApiUrl);
            // The path is appended, not replaced, so a base URL ending in "/" produces a doubled
            // slash before BulkFileUpload.
            lBuilder.Path += @"/BulkFileUpload";
            FireProgressInfoEvent(aUpdateReference, aIntegrationGuid, TIntegrationApiStatusEnum.AddingNewRecords, "", aDone, aTotal);
            FireLogEvent(TLogLevelEnum.Debug, String.Format("Upload BulkFile, file=\"{0}\", recordcount={1}", aFilePath, aRecordCount));

            // The boundary is the tick count in hex, which changes between calls, so each request
            // gets its own boundary string.
            string lFormBoundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

            var lHttpRequest = (HttpWebRequest)WebRequest.Create(lBuilder.Uri);
            lHttpRequest.Method = "POST";
            lHttpRequest.Accept = "application/json; charset=UTF-8";
            lHttpRequest.ContentType = @"multipart/form-data; boundary=" + lFormBoundary;
            lHttpRequest.KeepAlive = true;
            // The token is read here at send time, so SetAuthorization must run before this call.
            lHttpRequest.Headers.Add("Authorization", "Bearer " + mAuthorization.SecurityToken);
            // Returns true only when there is no SSL policy error and the last chain element's
            // hash equals the constant; every other case logs an error and refuses, which makes
            // the request fail with a WebException.
            lHttpRequest.ServerCertificateValidationCallback += (aSender, aCertificate, aChain, aSslPolicyError) =>
            {
                if (aSslPolicyError == SslPolicyErrors.None)
                {
                    // Check certificate.
                    // ASSUMPTION: The root CA is the last chain element.
                    // DEVELOPER NOTE: TYPO errors (including different uri ports) will result in UntrustedRoot certificate error.
                    X509Certificate2 lRootCert = aChain.ChainElements[aChain.ChainElements.Count - 1].Certificate;
                    if (lRootCert.GetCertHashString() == cSchedulerRootCertSHA1Hash)
                    {
                        return true;
                    }
                    else
                    {
                        FireLogEvent(TLogLevelEnum.Error, "Certificate validation to " + mIntegrationApiUrl + " failed. Scheduler rootcert not found.");
                        return false;
                    }
                }

                FireLogEvent(TLogLevelEnum.Error, "Certificate validation to " + mIntegrationApiUrl + " failed. SslPolicyError=" + aSslPolicyError);
                return false;
            };

            // The whole body, file included, is held in memory because ContentLength has to be
            // known before the request stream is opened; memory use grows with the file size.
            Stream lPostData = new MemoryStream();
            // The body opens with CRLF before the first boundary, which multipart parsers treat as
            // preamble.
            byte[] lBoundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + lFormBoundary + "\r\n");
            lPostData.Write(lBoundaryBytes, 0, lBoundaryBytes.Length);
            // The part is named BulkFile and always labelled application/x-gzip, even when
            // CompressFile returned the input path unchanged.
            var lHeaderString = string.Format("Content-Disposition: form-data; name=\"BulkFile\"; filename=\"{0}\"\r\nContent-Type: application/x-gzip\r\n\r\n", Path.GetFileName(aFilePath));
            byte[] lHeaderBytes = Encoding.UTF8.GetBytes(lHeaderString);
            lPostData.Write(lHeaderBytes, 0, lHeaderBytes.Length);
            using (FileStream fileStream = new FileStream(aFilePath, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new Byte[1024];
                int bytesRead = 0;
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    lPostData.Write(buffer, 0, bytesRead);
                }
            }
            // The closing boundary ends with "--" to mark the last part.
            byte[] lEndBoundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + lFormBoundary + "--");
            lPostData.Write(lEndBoundaryBytes, 0, lEndBoundaryBytes.Length);


            // Set from the finished buffer, so it matches exactly the bytes written below.
            lHttpRequest.ContentLength = lPostData.Length;
            using (Stream lPostDataStream = lHttpRequest.GetRequestStream())
            {
                // Rewinds the buffer, which sits at its end after the writes above.
                lPostData.Position = 0;
                int lBytesRead;
                Int64 lTotalBytesRead = 0;
                Byte[] lBuffer = new Byte[10240];
                // Starting at zero makes the first chunk always satisfy the one-second test, so
                // progress is reported right away and then at most once a second.
                Int64 lTicksLastCheck = 0;
                while ((lBytesRead = lPostData.Read(lBuffer, 0, lBuffer.Length)) != 0)
                {
                    lTotalBytesRead += lBytesRead;
                    lPostDataStream.Write(lBuffer, 0, lBytesRead);
                    Int64 lTicksNow = DateTime.Now.Ticks;
                    var lDiff = new TimeSpan(lTicksNow - lTicksLastCheck);
                    if (lDiff.TotalSeconds > 1)
                    {
                        lTicksLastCheck = lTicksNow;

                        int lCountProcessed = 0;
                        // Dividing both sizes by 1024 keeps the product small; for a 2,048,000
                        // byte body, 10,000 records and 1,024,000 bytes sent it gives 1000 * 10000
                        // / 2000 = 5000, so progress reads aDone + 5000.
                        if (lPostData.Length > 1024)
                        {
                            lCountProcessed = (int)(lTotalBytesRead / 1024 * aRecordCount / (lPostData.Length / 1024));
                        }
                        else if (lPostData.Length > 0)
                        {
                            // Bodies of 1024 bytes or less use the exact ratio, since dividing by
                            // 1024 would give zero and a division by zero.
                            lCountProcessed = (int)(lTotalBytesRead * aRecordCount / lPostData.Length);
                        }
                        FireProgressInfoEvent(aUpdateReference, aIntegrationGuid, TIntegrationApiStatusEnum.AddingNewRecords, "", aDone + lCountProcessed, aTotal);
                    }
                }

                lPostData.Close();
            }

            try
            {
                // GetResponse throws WebException for non-success statuses, so only success
                // responses reach the deserialization.
                using (var lResponse = (HttpWebResponse)lHttpRequest.GetResponse())
                {
                    using (var lResponseStream = new StreamReader(lResponse.GetResponseStream()))
                    {
                        var lRawResponse = lResponseStream.ReadToEnd();
                        FireLogEvent(TLogLevelEnum.Debug, String.Format("\"{0}\" responds with status code={1}, content=\"{2}\"", lBuilder.Uri, lResponse.StatusCode, lRawResponse));
                        if (lRawResponse != "")
                        {
                            // An empty body skips deserialization and falls through to return
                            // null, which BulkInsert treats as a failure.
                            return JsonConvert.DeserializeObject<TIntegrationApiBulkFileUploadResponse>(lRawResponse);
                        }
                    }
                }
            }
            catch (WebException lException)
            {
                // The error response is disposed here after its body has been read once for the
                // log.
                using (var lResponse = lException.Response as HttpWebResponse)
                {
                    if (lResponse != null)
                    {
                        using (var lResponseStream = new StreamReader(lResponse.GetResponseStream()))
                        {
                            var lRawResponse = lResponseStream.ReadToEnd();
                            FireLogEvent(TLogLevelEnum.Warning, "WebException for PostBulkFileUpload, Responded with HTTP status: " + lResponse.StatusCode + ". ResponseBody=" + lRawResponse);
                        }
                    }
                }

                // A bare throw keeps the original stack trace; BulkInsert catches it and reports
                // the failure.
                throw;
            }
            return null;
        }
        /// <summary>
        /// Starts the server-side insert of an uploaded file, then polls BulkInsertAwait every 10
        /// seconds until the job reports a non-zero total time. Any server-reported Exception, an
        /// empty start response or a missing await reference throws, and BulkInsert turns that into
        /// a false result.
        /// </summary>
        protected void PostBulkInsertAsync(string aTenantGuid, string aIntegrationGuid, string aUpdateReference, string aBulkFileUploadReference, int aInsertCount, int aDone, int aTotal)
        {
            FireLogEvent(TLogLevelEnum.Debug, String.Format("POST BulkInsertAsync() Reference={0}, UploadFileReference={1}, InsertCount={2}", aUpdateReference, aBulkFileUploadReference, aInsertCount));

            var lRequest = new TIntegrationApiBulkInsertAsyncRequest
            {
                TenantGuid = aTenantGuid,
                IntegrationGuid = aIntegrationGuid,
                UpdateReference = aUpdateReference,
                BulkFileUploadReference = aBulkFileUploadReference
            };
            var lBulkInsertAsyncBuilder = new UriBuilder(mIntegrationApiUrl);
            lBulkInsertAsyncBuilder.Path += @"/BulkInsertAsync";
            // Progress already counts the whole batch as added before the server has confirmed it;
            // on completion it is reported again using the server's count.
            FireProgressInfoEvent(aUpdateReference, aIntegrationGuid, TIntegrationApiStatusEnum.AddingNewRecords, "", aDone + aInsertCount, aTotal);
            // Retries are enabled, so a 500 answer can delay this call by up to 5 s + 60 s + 600 s
            // before it throws.
            var lResult = PostSimple(lBulkInsertAsyncBuilder.Uri, JsonConvert.SerializeObject(lRequest), 0, true);
            if (!string.IsNullOrEmpty(lResult))
            {
                var lFirstResponse = JsonConvert.DeserializeObject<TIntegrationApiBulkInsertAsyncResponse>(lResult);

                // Abort when exception.
                if (!string.IsNullOrEmpty(lFirstResponse.Exception))
                {
                    // The failure reason goes out with null counts before the throw, so listeners
                    // see it even though BulkInsert reports Failed again.
                    FireProgressInfoEvent(aUpdateReference, aIntegrationGuid, TIntegrationApiStatusEnum.AddingNewRecords, lFirstResponse.Exception, null, null);
                    throw new Exception(lFirstResponse.Exception);
                }

                // Keep checking for commit transaction completion (or exception).
                if (!string.IsNullOrEmpty(lFirstResponse.AwaitReference))
                {
                    var lSecondRequest = new TIntegrationApiBulkInsertAwaitRequest
                    {
                        AwaitReference = lFirstResponse.AwaitReference
                    };
                    var lSecondBuilder = new UriBuilder(mIntegrationApiUrl);
                    lSecondBuilder.Path += @"/BulkInsertAwait";
                    var lResultReceived = false;
                    // The loop has no attempt limit; it ends only when a poll reports completion
                    // or an exception is thrown.
                    while (!lResultReceived)
                    {
                        // An empty poll response is not an error; the loop simply sleeps and asks
                        // again.
                        var lSecondResult = PostSimple(lSecondBuilder.Uri, JsonConvert.SerializeObject(lSecondRequest), 0, true);
                        if (!string.IsNullOrEmpty(lSecondResult))
                        {
                            var lSecondResponse = JsonConvert.DeserializeObject<TIntegrationApiBulkInsertAwaitResponse>(lSecondResult);

                            // Abort when exception.
                            if (!string.IsNullOrEmpty(lSecondResponse.Exception))
                            {
                                FireProgressInfoEvent(aUpdateReference, aIntegrationGuid, TIntegrationApiStatusEnum.AddingNewRecords, lSecondResponse.Exception, null, null);
                                throw new Exception(lSecondResponse.Exception);
                            }

                            // End of execution is marked with total duration > 0.
                            if (lSecondResponse.Elapsed_Total != new TimeSpan(0))
                            {
                                FireProgressInfoEvent(aUpdateReference, aIntegrationGuid, TIntegrationApiStatusEnum.AddingNewRecords, "", aDone + lSecondResponse.Count_RecordsInPost, aTotal);
                                // The counts are only logged; a mismatch between server and local
                                // counts does not fail the insert.
                                FireLogEvent(TLogLevelEnum.Debug, String.Format("CommitAwait Api reports {0} inserted records vs. {1} hashes locally.", lSecondResponse.Count_RecordsInPost, aInsertCount));
                                lResultReceived = true;
                            }
                        }

                        if (!lResultReceived)
                        {
                            // Wait 10 seconds and try again.
                            Thread.Sleep(10 * 1000);
                        }
                    }
                }
                else
                {
                    // Without an await reference there is nothing to poll, so the insert is
                    // treated as failed.
                    throw new Exception("BulkInsertAsync Api reported invalid await reference.");
                }
            }
            else
            {
                throw new Exception("BulkInsertAsync Api return no response");
            }
        }
        /// <summary>
        /// Posts a UTF-8 JSON string and returns the raw response body. With aAllowRetries set, an
        /// HTTP 500 is retried by calling itself with aRetries + 1 after a growing pause; every
        /// other failure, and a 500 once aRetries is 3, is logged and rethrown.
        /// </summary>
        protected string PostSimple(Uri aURI, string aMessage, int aRetries = 0, bool aAllowRetries = false)
        {
            // Trace level logs the full message, which includes the request body.
            FireLogEvent(TLogLevelEnum.Trace, String.Format("POST to Integration API() Uri={0} Message={1}", aURI, aMessage));

            try
            {
                var lByteArray = Encoding.UTF8.GetBytes(aMessage);

                var lHttpRequest = (HttpWebRequest)WebRequest.Create(aURI);
                lHttpRequest.Method = "POST";
                lHttpRequest.Accept = "application/json; charset=UTF-8";
                lHttpRequest.ContentType = "application/json";
                lHttpRequest.KeepAlive = true;
                // Each call sends whatever token the shared authorization record holds at that
                // moment.
                lHttpRequest.Headers.Add("Authorization", "Bearer " + mAuthorization.SecurityToken);
                lHttpRequest.ServerCertificateValidationCallback += (aSender, aCertificate, aChain, aSslPolicyError) =>
                {
                    if (aSslPolicyError == SslPolicyErrors.None)
                    {
                        // Check certificate.
                        // ASSUMPTION: The root CA is the last chain element.
                        // DEVELOPER NOTE: TYPO errors (including different uri ports) will result in UntrustedRoot certificate error.
                        X509Certificate2 lRootCert = aChain.ChainElements[aChain.ChainElements.Count - 1].Certificate;
                        if (lRootCert.GetCertHashString() == cSchedulerRootCertSHA1Hash)
                        {
                            return true;
                        }
                        else
                        {
                            FireLogEvent(TLogLevelEnum.Error, "Certificate validation to " + aURI + " failed. Scheduler rootcert not found.");
                            return false;
                        }
                    }

                    FireLogEvent(TLogLevelEnum.Error, "Certificate validation to " + aURI + " failed. SslPolicyError=" + aSslPolicyError);
                    return false;
                };
                // With an infinite timeout a server that never answers blocks this thread
                // indefinitely. Long server-side operations depend on this.
                lHttpRequest.Timeout = Timeout.Infinite;
                // ContentLength is the UTF-8 byte count, not the character count, so non-ASCII
                // text is sized correctly.
                lHttpRequest.ContentLength = lByteArray.Length;
                using (var lPostStream = lHttpRequest.GetRequestStream())
                {
                    lPostStream.Write(lByteArray, 0, lByteArray.Length);
                    lPostStream.Close();
                }
                using (var lResponse = (HttpWebResponse)lHttpRequest.GetResponse())
                {
                    using (var lResponseStream = new StreamReader(lResponse.GetResponseStream()))
                    {
                        var lResponseString = lResponseStream.ReadToEnd();
                        FireLogEvent(TLogLevelEnum.Debug, String.Format("\"{0}\" responds with status code={1}, content=\"{2}\"", aURI, lResponse.StatusCode, lResponseString));
                        return lResponseString;
                    }
                }
            }
            catch (WebException lWebException)
            {
                // The message collects status, response code and body so one warning holds the
                // whole failure.
                var lMessage = String.Format("\"{0}\" throws WebException with status={1}, message=\"{2}\"", aURI, lWebException.Status, lWebException.Message);

                // Analyze response to check for time-out or other server errors that we probably need to retry.
                using (var lResponse = lWebException.Response as HttpWebResponse)
                {
                    if (lResponse != null)
                    {
                        // The numeric code is kept for the retry test and appended to the log
                        // message.
                        var lResponseStatusCode = (int)lResponse.StatusCode;
                        lMessage += String.Format(", response status code={0}", lResponseStatusCode);

                        // This stream can be read once! Do keep it inside this scope and dispose properly.
                        using (var lResponseStream = new StreamReader(lResponse.GetResponseStream()))
                        {
                            var lExceptionResponseString = lResponseStream.ReadToEnd();

                            // Append exception response string to log message.
                            lMessage += String.Format(", content=\"{0}\"", lExceptionResponseString);
                        }

                        // Log exception before any recovery attempts, so we have a trace back.
                        FireLogEvent(TLogLevelEnum.Warning, lMessage);

                        // Some responses/exceptions are recoverable. A fail insert be attempted once more after some time has passed.
                        // "Internal Server Error" 
                        if (lResponseStatusCode == (int)HttpStatusCode.InternalServerError && aAllowRetries && aRetries < 3)
                        {
                            if (aRetries == 0)
                                Thread.Sleep(5000);
                            else if (aRetries == 1)
                                Thread.Sleep(60000);
                            else if (aRetries == 2)
                                Thread.Sleep(600000);

                            // The retry result is returned directly, so a later success hides the
                            // earlier 500 from the caller.
                            return PostSimple(aURI, aMessage, aRetries + 1, aAllowRetries);
                        }

                        // Rethrow exception when we were unable to recover & retry.
                        throw lWebException;
                    }

                    // Log details, rethrow exception
                    FireLogEvent(TLogLevelEnum.Warning, lMessage);
                    // No HTTP response exists here, such as a failed connection or name lookup, so
                    // there is no status to test and no retry.
                    throw lWebException;
                }
            }
            catch (Exception lException)
            {
                // Only failures outside WebException land here, such as a serialization or stream
                // error.
                FireLogEvent(TLogLevelEnum.Warning, String.Format("IntegrationApi throws Exception with message=\"{0}\"", lException.Message));
                throw lException;
            }
        }

        /// <summary>
        /// The list is created before the event, so handlers add to it and a call without
        /// subscribers yields an empty list.
        /// </summary>
        protected List<TCurrentUpdateTask> FireGetCurrentUpdateTasksEvent()
        {
            var lArgs = new TGetCurrentUpdateTasksEventArgs();
            lArgs.Tasks = new List<TCurrentUpdateTask>();
            OnGetCurrentUpdateTasks?.Invoke(this, lArgs);
            return lArgs.Tasks;
        }
        /// <summary>
        /// With no OnLog subscriber the message is dropped.
        /// </summary>
        protected void FireLogEvent(TLogLevelEnum aLevel, string aMessage)
        {
            OnLog?.Invoke(
                this,
                new TLogEventArgs
                {
                    Level = aLevel,
                    Message = aMessage
                }
            );
        }
        /// <summary>
        /// Null progress and total are used together with a fail reason to signal a failure rather
        /// than a count.
        /// </summary>
        protected void FireProgressInfoEvent(string aReference, string aIntegrationGuid, TIntegrationApiStatusEnum aStatus, string aFailReason, int? aProgress, int? aTotalRecords)
        {
            OnProgressInfo?.Invoke(
                this,
                new TIntegrationApiProgressInfoEventArgs
                {
                    Reference = aReference,
                    IntegrationGuid = aIntegrationGuid,
                    Status = aStatus,
                    FailReason = aFailReason,
                    Progress = aProgress,
                    TotalRecords = aTotalRecords
                }
            );
        }
        /// <summary>
        /// Wraps the scheduler's task list in event args without copying it.
        /// </summary>
        protected void FireUpdateTasksEvent(List<TSchedulerUpdateTask> aTasks)
        {
            OnUpdateTasks?.Invoke(this, new TSchedulerUpdateTasksEventArgs { Tasks = aTasks });
        }


        /// <summary>
        /// Runs upload and server-side insert for one file and returns true only when both finish;
        /// any exception on the way, including one thrown by a server reply, is logged, reported as
        /// Failed through OnProgressInfo, and turned into false.
        /// </summary>
        public bool BulkInsert(string aTenantGuid, string aIntegrationGuid, string aUpdateReference, TDatasourceBulkInsertFileInfo aBulkInsertFileInfo, int aDone, int aTotal)
        {
            try
            {
                // The FileName passed here must be the path that was actually compressed, since it
                // is both uploaded and matched by name below.
                var lBulkUpload = PostBulkFileUpload(aIntegrationGuid, aUpdateReference, aBulkInsertFileInfo.FileName, aBulkInsertFileInfo.Records, aDone, aTotal);
                if (lBulkUpload != null)
                {
                    if (!string.IsNullOrEmpty(lBulkUpload.Exception))
                    {
                        throw new Exception(lBulkUpload.Exception);
                    }
                    else
                    {
                        // Matching uses the file name without its directory; a response whose
                        // FileInfo is null makes FirstOrDefault throw, which lands in the catch
                        // below as a failure.
                        var lBulkUploadFileInfo = lBulkUpload.FileInfo.FirstOrDefault(f => f.UploadFileName == Path.GetFileName(aBulkInsertFileInfo.FileName));
                        if (lBulkUploadFileInfo != null)
                        {
                            // The server's reference for the uploaded file, not the local path,
                            // identifies what to insert.
                            PostBulkInsertAsync(aTenantGuid, aIntegrationGuid, aUpdateReference, lBulkUploadFileInfo.Reference, aBulkInsertFileInfo.Records, aDone, aTotal);
                            return true;
                        }
                        else
                        {
                            throw new Exception("BulkFileUpload Api doesn't return uploaded file.");
                        }
                    }
                }
                else
                {
                    throw new Exception("BulkFileUpload Api returns no response.");
                }
            }
            catch (Exception lException)
            {
                // The message logged and the fail reason reported are the same exception text.
                FireLogEvent(TLogLevelEnum.Error, "BulkInsert() failed: " + lException.Message);
                FireProgressInfoEvent(aUpdateReference, aIntegrationGuid, TIntegrationApiStatusEnum.Failed, lException.Message, null, null);
                return false;
            }
        }
        /// <summary>
        /// Sends machine name, tenant, the host's current tasks and local time to the scheduler
        /// endpoint and forwards any returned tasks to OnUpdateTasks. Every failure is logged as a
        /// warning and swallowed, so callers can invoke this on a timer without handling
        /// exceptions.
        /// </summary>
        public void CheckScheduler()
        {
            var CheckSchedulerUriBuilder = new UriBuilder(mIntegrationApiUrl);
            CheckSchedulerUriBuilder.Path += @"/Scheduler";
            try
            {

                // Create JSON string
                var lRequest = new TIntegrationApiCheckSchedulerRequest
                {
                    ComputerName = Environment.MachineName,
                    TenantGuid = mAuthorization.TenantGuid,
                    CurrentTasks = this.FireGetCurrentUpdateTasksEvent(),
                    LocalTime = DateTime.Now.ToString("HH:mm")
                };
                var lRequestString = JsonConvert.SerializeObject(lRequest);
                var lRequestByteArray = Encoding.UTF8.GetBytes(lRequestString);

                FireLogEvent(TLogLevelEnum.Debug, "POST to scheduler: \"" + lRequestString + "\"");

                // Create HTTP request object.
                var lHttpRequest = (HttpWebRequest)WebRequest.Create(CheckSchedulerUriBuilder.Uri);
                lHttpRequest.Method = "POST";
                lHttpRequest.Accept = "application/json; charset=UTF-8";
                lHttpRequest.ContentType = "application/json";
                lHttpRequest.ContentLength = lRequestByteArray.Length;
                // This request, unlike PostSimple, has a finite timeout and no retry.
                lHttpRequest.Timeout = 50000; // Default timeout is 100,000ms 
                lHttpRequest.Headers.Add("Authorization", "Bearer " + mAuthorization.SecurityToken);
                lHttpRequest.ServerCertificateValidationCallback += (aSender, aCertificate, aChain, aSslPolicyError) =>
                {
                    if (aSslPolicyError == SslPolicyErrors.None)
                    {
                        // Check certificate.
                        // ASSUMPTION: The root CA is the last chain element.
                        // DEVELOPER NOTE: TYPO errors (including different uri ports) will result in UntrustedRoot certificate error.
                        X509Certificate2 lRootCert = aChain.ChainElements[aChain.ChainElements.Count - 1].Certificate;
                        if (lRootCert.GetCertHashString() == cSchedulerRootCertSHA1Hash)
                        {
                            return true;
                        }
                        else
                        {
                            FireLogEvent(TLogLevelEnum.Error, "Certificate validation to " + CheckSchedulerUriBuilder.Uri + " failed. Scheduler rootcert not found.");
                            return false;
                        }
                    }

                    FireLogEvent(TLogLevelEnum.Error, "Certificate validation to " + CheckSchedulerUriBuilder.Uri + " failed. SslPolicyError=" + aSslPolicyError);
                    return false;
                };

                FireLogEvent(TLogLevelEnum.Debug, "Sending bytes to " + lHttpRequest.RequestUri);

                // Write post body
                using (var lHttpStream = lHttpRequest.GetRequestStream())
                {
                    lHttpStream.Write(lRequestByteArray, 0, lRequestByteArray.Length);
                }

                // Send HTTP request and evaluate response.
                using (var lResponse = (HttpWebResponse)lHttpRequest.GetResponse())
                {
                    FireLogEvent(TLogLevelEnum.Debug, "Scheduler response StatusCode: " + lResponse.StatusCode);

                    using (var lResponseStream = new StreamReader(lResponse.GetResponseStream()))
                    {
                        var lRawResponse = lResponseStream.ReadToEnd();
                        FireLogEvent(TLogLevelEnum.Debug, string.Format("Response content from {0}: {1}", lResponse.ResponseUri, lRawResponse));

                        // Parse result.
                        var lSchedulerResponse = JsonConvert.DeserializeObject<TIntegrationApiCheckSchedulerResponse>(lRawResponse);
                        // A server-reported exception is thrown only to reach the generic catch,
                        // where it is logged as a warning.
                        if (!string.IsNullOrEmpty(lSchedulerResponse.Exception))
                            throw new Exception(lSchedulerResponse.Exception);
                        // A response without a Tasks list makes this line throw, which is also
                        // caught and logged below.
                        if (lSchedulerResponse.Tasks.Count() > 0)
                        {
                            FireUpdateTasksEvent(lSchedulerResponse.Tasks);
                        }
                    }
                }

            }
            catch (WebException lWebException)
            {
                // The error response, when there is one, is disposed at the end of this block.
                using (var lResponse = lWebException.Response as HttpWebResponse)
                {
                    if (lResponse != null)
                    {
                        // ProtocolError means the server answered with a non-success status, so a
                        // status code is available to log.
                        if (lWebException.Status == WebExceptionStatus.ProtocolError)
                        {
                            if (lResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                // Scheduler does not recognize BravaLorv10; integration not context for this pc+tenant.
                                FireLogEvent(TLogLevelEnum.Warning, "WebException while contacting Scheduler at uri=" + CheckSchedulerUriBuilder.Uri + ", Not authorized to contact scheduler");
                            }
                            else
                            {
                                FireLogEvent(TLogLevelEnum.Warning, "WebException while contacting Scheduler at uri=" + CheckSchedulerUriBuilder.Uri + ", Responded with HTTP status: " + lResponse.StatusCode);
                            }
                        }
                        else
                        {
                            // lWebException.Response is the same object as lResponse, so its
                            // ResponseUri is the address that answered.
                            FireLogEvent(TLogLevelEnum.Warning, "WebException while contacting Scheduler at uri=" + CheckSchedulerUriBuilder.Uri + ", Failed to connect scheduler at \"" + lWebException.Response.ResponseUri + "\" status=" + lWebException.Status);
                        }
                    }
                    else
                    {
                        // No response at all, such as an unreachable host or a timeout.
                        FireLogEvent(TLogLevelEnum.Warning, "WebException while contacting Scheduler at uri=" + CheckSchedulerUriBuilder.Uri + ", No response. Check your connection.");
                    }
                }
            }
            catch (Exception lException)
            {
                FireLogEvent(TLogLevelEnum.Warning, "Exception while contacting Scheduler at uri=" + CheckSchedulerUriBuilder.Uri + ", message=" + lException.Message);
            }
        }
        /// <summary>
        /// After this Ready returns false until both the URL and the authorization are set again.
        /// </summary>
        public void ClearData()
        {
            mAuthorization.TenantGuid = "";
            mAuthorization.SecurityToken = "";
            mAuthorization.SecurityTokenExpirationTime = DateTime.MinValue;
            mIntegrationApiUrl = "";
        }
        /// <summary>
        /// Starts the commit, then polls CommitAwait every 5 seconds until the server reports a
        /// non-zero total time. Returns true only on that completion; an exception in the start
        /// reply is just logged, and every other failure is caught and logged, so all failures come
        /// back as false.
        /// </summary>
        public bool IntegrationCommitAsync(string aTenantGuid, string aIntegrationGuid, string aUpdateReference, int aTotalRecordCount, bool aFirstPass = true)
        {
            // The progress count starts at 0 and no later progress is raised in this method.
            FireProgressInfoEvent(aUpdateReference, aIntegrationGuid, TIntegrationApiStatusEnum.UpdatingDatabase, "", 0, aTotalRecordCount);
            FireLogEvent(TLogLevelEnum.Debug, String.Format("POST Commit() Reference={0}, TotalRecordCount={1}", aUpdateReference, aTotalRecordCount));

            // Drop any error*; The await response will throw a new exception on error manifestation.
            bool lCommitSucceeded = false;

            try
            {
                // Post CommitAsync
                var lFirstRequest = new TIntegrationApiCommitAsyncRequest
                {
                    TenantGuid = aTenantGuid,
                    IntegrationGuid = aIntegrationGuid,
                    UpdateReference = aUpdateReference
                };
                var lFirstBuilder = new UriBuilder(mIntegrationApiUrl);
                lFirstBuilder.Path += @"/CommitAsync";
                var lResult = PostSimple(lFirstBuilder.Uri, JsonConvert.SerializeObject(lFirstRequest), 0, true);
                if (!string.IsNullOrEmpty(lResult))
                {
                    var lFirstResponse = JsonConvert.DeserializeObject<TIntegrationApiCommitAsyncResponse>(lResult);

                    // Log any exception.
                    if (!string.IsNullOrEmpty(lFirstResponse.Exception))
                    {
                        FireLogEvent(TLogLevelEnum.Warning, String.Format("CommitAsync Api result contains an exception: \"{0}\".", lFirstResponse.Exception));
                    }
                    // Continue waiting when await reference is provided.
                    else if (!string.IsNullOrEmpty(lFirstResponse.AwaitReference))
                    {
                        // Post CommitAwait
                        var lSecondRequest = new TIntegrationApiCommitAwaitRequest
                        {
                            AwaitReference = lFirstResponse.AwaitReference
                        };
                        var lSecondBuilder = new UriBuilder(mIntegrationApiUrl);
                        lSecondBuilder.Path += @"/CommitAwait";
                        // The loop has no attempt limit; only completion or a thrown exception
                        // ends it.
                        while (!lCommitSucceeded)
                        {
                            var lSecondResult = PostSimple(lSecondBuilder.Uri, JsonConvert.SerializeObject(lSecondRequest), 0, true);
                            if (!string.IsNullOrEmpty(lSecondResult))
                            {
                                var lSecondResponse = JsonConvert.DeserializeObject<TIntegrationApiCommitAwaitResponse>(lSecondResult);

                                // Abort when exception occured.
                                if (!string.IsNullOrEmpty(lSecondResponse.Exception))
                                {
                                    throw new Exception(String.Format("CommitAwait Api result contains an exception: \"{0}\".", lSecondResponse.Exception));
                                }

                                // Execution time > 0 sec marks end of execution.
                                if (lSecondResponse.Elapsed_Total != new TimeSpan(0))
                                {
                                    FireLogEvent(TLogLevelEnum.Debug, String.Format("CommitAwait Api reports {0} live records vs. {1} hashes locally.", lSecondResponse.Count_RecordsLiveAfter, aTotalRecordCount));
                                    lCommitSucceeded = true;
                                }
                            }

                            // Wait a sec and try again.
                            if (!lCommitSucceeded)
                            {
                                // The commit waits 5 seconds between polls, half the 10 seconds
                                // the bulk insert waits.
                                Thread.Sleep(5 * 1000);
                            }
                        }
                    }
                    else
                    {
                        throw new Exception("CommitAsync Api reported invalid await reference.");
                    }
                }
                else
                {
                    throw new Exception("CommitAsync Api return no response.");
                }
            }
            catch (Exception lException)
            {
                FireLogEvent(TLogLevelEnum.Error, "IntegrationCommitAsync() failed: " + lException.Message);
            }

            // False here covers every failure path, since all of them stop before lCommitSucceeded
            // is set.
            return lCommitSucceeded;
        }
        /// <summary>
        /// Sends the ids to delete in a single post and returns true when the reply has no
        /// Exception; every failure is logged and returns false.
        /// </summary>
        public bool IntegrationDelete(string aTenantGuid, string aIntegrationGuid, string aUpdateReference, HashSet<string> aData)
        {
            FireProgressInfoEvent(aUpdateReference, aIntegrationGuid, TIntegrationApiStatusEnum.DeletingOldRecords, "", 0, aData.Count);
            FireLogEvent(TLogLevelEnum.Debug, String.Format("POST Delete() Reference={0}", aUpdateReference));

            var lRequest = new TIntegrationApiDeleteRequest
            {
                TenantGuid = aTenantGuid,
                IntegrationGuid = aIntegrationGuid,
                UpdateReference = aUpdateReference,
                RusIds = aData.ToArray()
            };
            var lDeleteBuilder = new UriBuilder(mIntegrationApiUrl);
            lDeleteBuilder.Path += @"/Delete";

            try
            {

                // The default arguments disable retries, so a 500 answer fails at once.
                var lResult = PostSimple(lDeleteBuilder.Uri, JsonConvert.SerializeObject(lRequest));
                if (!string.IsNullOrEmpty(lResult))
                {
                    var lFirstResponse = JsonConvert.DeserializeObject<TIntegrationApiDeleteResponse>(lResult);

                    // Abort when exception.
                    if (!string.IsNullOrEmpty(lFirstResponse.Exception))
                    {
                        throw new Exception(lFirstResponse.Exception);
                    }
                    else
                    {
                        // The counts are only logged; a mismatch does not change the result.
                        FireLogEvent(TLogLevelEnum.Debug, String.Format("Delete Api reports {0} deleted records vs. {1} hashes locally.", lFirstResponse.Count_IdsInPost, aData.Count));
                        return true;
                    }
                }
                else
                {
                    throw new Exception("Delete Api return no response.");
                }
            }
            catch (Exception lException)
            {
                FireLogEvent(TLogLevelEnum.Error, "IntegrationDelete() failed: " + lException.Message);
                return false;
            }
        }
        /// <summary>
        /// Unlike the other operations this has no try/catch: a transport error from PostSimple
        /// propagates to the caller, while a server-reported Exception or an empty reply is only
        /// logged.
        /// </summary>
        public void IntegrationPurge(string aTenantGuid, string aIntegrationGuid, string aUpdateReference)
        {
            FireLogEvent(TLogLevelEnum.Debug, String.Format("POST PurgeIntegration() Reference={0}", aUpdateReference));

            var lRequest = new TIntegrationApiPurgeIntegrationRequest
            {
                TenantGuid = aTenantGuid,
                IntegrationGuid = aIntegrationGuid,
                UpdateReference = aUpdateReference
            };
            var lPurgeBuilder = new UriBuilder(mIntegrationApiUrl);
            lPurgeBuilder.Path += @"/PurgeIntegration";
            var lResult = PostSimple(lPurgeBuilder.Uri, JsonConvert.SerializeObject(lRequest));
            if (!string.IsNullOrEmpty(lResult))
            {
                var lFirstResponse = JsonConvert.DeserializeObject<TIntegrationApiPurgeIntegrationResponse>(lResult);

                // Log any exception.
                if (!string.IsNullOrEmpty(lFirstResponse.Exception))
                {
                    FireLogEvent(TLogLevelEnum.Warning, String.Format("PurgeIntegration Api result contains an exception: \"{0}\".", lFirstResponse.Exception));
                }
            }
            else
            {
                FireLogEvent(TLogLevelEnum.Warning, "PurgeIntegration Api return no response.");
            }
        }
        /// <summary>
        /// Same shape as IntegrationPurge: transport errors propagate, while a server-reported
        /// Exception or an empty reply is only logged.
        /// </summary>
        public void IntegrationRollback(string aTenantGuid, string aIntegrationGuid, string aUpdateReference)
        {
            FireLogEvent(TLogLevelEnum.Debug, String.Format("POST Rollback() Reference={0}", aUpdateReference));

            var lRequest = new TIntegrationApiRollbackRequest
            {
                TenantGuid = aTenantGuid,
                IntegrationGuid = aIntegrationGuid,
                UpdateReference = aUpdateReference
            };
            var lRollbackBuilder = new UriBuilder(mIntegrationApiUrl);
            lRollbackBuilder.Path += @"/Rollback";
            var lResult = PostSimple(lRollbackBuilder.Uri, JsonConvert.SerializeObject(lRequest));
            if (!string.IsNullOrEmpty(lResult))
            {
                var lFirstResponse = JsonConvert.DeserializeObject<TIntegrationApiResponse>(lResult);

                // Log exception when provided.
                if (!string.IsNullOrEmpty(lFirstResponse.Exception))
                {
                    FireLogEvent(TLogLevelEnum.Warning, String.Format("Rollback Api result contains an exception: \"{0}\".", lFirstResponse.Exception));
                }
            }
            else
            {
                FireLogEvent(TLogLevelEnum.Warning, "Rollback Api return no response.");
            }
        }
        /// <summary>
        /// Overwrites the shared record in place; requests already being sent keep the token they
        /// read.
        /// </summary>
        public void SetAuthorization(string aTenantGuid, string aSecurityToken, DateTime aSecurityTokenExpirationTime)
        {
            mAuthorization.TenantGuid = aTenantGuid;
            mAuthorization.SecurityToken = aSecurityToken;
            mAuthorization.SecurityTokenExpirationTime = aSecurityTokenExpirationTime;
        }
        /// <summary>
        /// No validation happens here; a bad URL only fails when a UriBuilder is created from it
        /// during a request.
        /// </summary>
        public void SetIntegrationApiUrl(string aIntegrationApiUrl)
        {
            mIntegrationApiUrl = aIntegrationApiUrl;
        }
        /// <summary>
        /// True when URL, tenant and token are all non-empty; the stored expiration time is not
        /// checked.
        /// </summary>
        public bool Ready()
        {
            return !String.IsNullOrEmpty(mIntegrationApiUrl)
                && !String.IsNullOrEmpty(mAuthorization.TenantGuid)
                && !String.IsNullOrEmpty(mAuthorization.SecurityToken);
        }
    }
}
