/*
 * Runs a web request on background threads while the calling thread blocks until the request ends.
 * WebBeginGetResponse starts BeginGetResponse and registers a thread-pool wait that aborts the
 * request when the timeout passes. ResponseCallback stores the response and its stream in a
 * RequestState. It then starts an asynchronous read and/or write, whose completion callbacks pass
 * the IAsyncResult to the caller's delegates. The shared ManualResetEvent is set by a read or
 * write completion, by a failed response, or by a response with neither delegate, and that
 * releases the waiting caller. All failures go
 * to the error delegate, whose first argument is true only for a time-out.
 */
#region Using Directives

using System;
using System.IO;
using System.Net;
using System.Threading;

#endregion // Using Directives

namespace XnaUtils
{
    internal class AsynchronousHttpWebRequest
    {
        // Callback delegates
        #region Callback delegates

        /// <summary>
        /// Callback delegate for reading bytes from HttpWebRequest 
        /// </summary>
        /// <param name="p_asyncResult">result of the asynchronous read</param>
        public delegate void ReadCallBackDelegate(IAsyncResult p_asyncResult);
        /// <summary>
        /// Callback delegate for writing bytes to HttpWebRequest 
        /// </summary>
        /// <param name="p_asyncResult">result of the asynchronous write</param>
        public delegate void WriteCallBackDelegate(IAsyncResult p_asyncResult);
        /// <summary>
        /// Callback delegate for Http or generic error
        /// </summary>
        /// <param name="p_bTimeOut">did operation timed-out?</param>
        /// <param name="p_text">error message</param>
        public delegate void ErrorCallBackDelegate(bool p_bTimeOut, string p_text);

        #endregion // Callback delegates

        /// <summary>
        /// Byte count asked for in each BeginRead or BeginWrite on the response stream.
        /// </summary>
        private const int BUFFER_SIZE = 1024;
        /// <summary>
        /// Reset by each WebBeginGetResponse; ResponseCallback sets it when the request fails or no
        /// read or write follows, and the read and write completion callbacks set it.
        /// </summary>
        private ManualResetEvent m_allDone = new ManualResetEvent(false); // tells main thread to wait until background one is done

        // callback delegates
        private ReadCallBackDelegate    m_readDelegate  = null;
        private WriteCallBackDelegate   m_writeDelegate = null;
        private ErrorCallBackDelegate   m_errorDelegate = null;

        /// <summary>
        /// Any of the three delegates may be null, because every use of them is guarded by a null
        /// check.
        /// </summary>
        public AsynchronousHttpWebRequest(ReadCallBackDelegate p_readDelegate, WriteCallBackDelegate p_writeDelegate, ErrorCallBackDelegate p_errorDelegate)
        {
            m_readDelegate = p_readDelegate;
            m_writeDelegate = p_writeDelegate;
            m_errorDelegate = p_errorDelegate;
        }

        /// <summary>
        /// Called once by the thread pool, either when the response's wait handle is signalled or
        /// when the timeout passes; only the timeout case does anything.
        /// </summary>
        private void TimeoutCallback(object p_state, bool p_timedOut) 
        {
            if (p_timedOut) 
            { 
                // The state object is the request that was passed to RegisterWaitForSingleObject.
                HttpWebRequest request = p_state as HttpWebRequest;
                if (request != null) request.Abort();
                // The abort makes the pending EndGetResponse throw a WebException, so
                // ResponseCallback still sets the event and the caller stops waiting.
                if (m_errorDelegate != null) m_errorDelegate(true, "Web Request Time-out!"); 
            }
        }

        private void CreateMyProxy(HttpWebRequest p_request) 
        {
            bool useProxy = false;
            if (useProxy)
            {
                WebProxy proxy = new WebProxy();
                proxy.Address = new Uri("http://myproxy");
                p_request.Proxy = proxy;
            }
        }

        /// <summary>
        /// Blocks until the request finishes and returns true only when a response was received;
        /// failures are reported through the error delegate and return false.
        /// </summary>
        public bool WebBeginGetResponse(string p_url, int p_timeout, string p_userName, string p_password)
        {
            bool bSuccess = true;

            try 
            {
                HttpWebRequest _HttpWebRequest = (HttpWebRequest)WebRequest.Create(p_url);

                // An empty user name sends no credentials; a null one throws here, and the general
                // catch turns that into a false result.
                if (p_userName.Length > 0)
                    _HttpWebRequest.Credentials = new NetworkCredential(p_userName, p_password);
            
                CreateMyProxy(_HttpWebRequest);

                // set up the state object for the async request
                RequestState _RequestState = new RequestState();
                _RequestState.m_request = _HttpWebRequest;

                // start the asynchronous request
                m_allDone.Reset();
                IAsyncResult _Result = _HttpWebRequest.BeginGetResponse(new AsyncCallback(ResponseCallback), _RequestState);

                // The timeout is in milliseconds, with -1 meaning no limit; executeOnlyOnce true
                // means the callback fires a single time.
                ThreadPool.RegisterWaitForSingleObject(_Result.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), _HttpWebRequest, p_timeout, true);

                // the main thread is going to wait for the event to be signalled before continuing
                m_allDone.WaitOne();

                // A null response means EndGetResponse failed in ResponseCallback, for example
                // after a time-out abort.
                if (_RequestState.m_response != null)
                {
                    // Closing the response here releases its connection once a callback has
                    // signalled completion.
                    _RequestState.m_response.Close();
                } 
                else
                    bSuccess = false;
            }
            catch (WebException webEx) 
            {
                string strMsg = "Web Exception raised!\nMessage: " + webEx.Message + "\nStatus: " + webEx.Status;
                if (m_errorDelegate != null) m_errorDelegate(false, strMsg);
                bSuccess = false;
            }
            catch (Exception ex) 
            {
                string strMsg = "nMain Exception raised!\nSource: " + ex.Source + "\nMessage: " + ex.Message;
                if (m_errorDelegate != null) m_errorDelegate(false, strMsg);
                bSuccess = false;
            }
            return bSuccess;
        }

        /// <summary>
        /// Runs on a thread-pool thread when the response arrives, or when the request fails or is
        /// aborted.
        /// </summary>
        private void ResponseCallback(IAsyncResult p_asynchronousResult)
        {
            try
            {
                // state of request is asynchronous
                RequestState _RequestState = (RequestState) p_asynchronousResult.AsyncState;
                HttpWebRequest _HttpWebRequest = _RequestState.m_request;
                _RequestState.m_response = (HttpWebResponse) _HttpWebRequest.EndGetResponse(p_asynchronousResult);

                // Read the data from the web response stream
                Stream _Stream = _RequestState.m_response.GetResponseStream();
                _RequestState.m_streamResponse = _Stream;

                // Begin the reading or writing on the stream
                if (m_readDelegate != null)
                {
                    // This class never calls EndRead, so the read delegate gets the IAsyncResult,
                    // whose AsyncState is the RequestState, and must finish the read with it.
                    IAsyncResult ar = _Stream.BeginRead(_RequestState.m_bufferRead, 0, BUFFER_SIZE, new AsyncCallback(MyReadCallBack), _RequestState);
                }

                if (m_writeDelegate != null)
                {
                    // Uses the same buffer and count as the read; the write delegate finishes the
                    // operation from the IAsyncResult, just as the read delegate does.
                    IAsyncResult ar = _Stream.BeginWrite(_RequestState.m_bufferRead, 0, BUFFER_SIZE, new AsyncCallback(MyWriteCallBack), _RequestState);
                }

                // with neither, the response itself is the outcome
                if (m_readDelegate == null && m_writeDelegate == null)
                    m_allDone.Set();
            }
            catch (WebException webEx)
            {
                string strMsg = "ResponseCallback Exception raised!\nMessage: " + webEx.Message + "\nStatus: " + webEx.Status;
                if (m_errorDelegate != null) m_errorDelegate(false, strMsg);

                // signal the main application thread that the operation failed
                m_allDone.Set();
            }
            catch (Exception ex)
            {
                // the stream failed, or refused the read or write
                string strMsg = "ResponseCallback Exception raised!\nSource: " + ex.Source + "\nMessage: " + ex.Message;
                if (m_errorDelegate != null) m_errorDelegate(false, strMsg);
                m_allDone.Set();
            }
        }

        /// <summary>
        /// Sets the event even when the delegate throws, so the caller is released in both cases.
        /// </summary>
        private void MyReadCallBack(IAsyncResult p_asyncResult)
        {
            try
            {
                if (m_readDelegate != null)
                    m_readDelegate(p_asyncResult);
            }
            catch (WebException webEx)
            {
                string strMsg = "nReadCallBack Exception raised!\nMessage: " + webEx.Message + "\nStatus: " + webEx.Status;
                if (m_errorDelegate != null) m_errorDelegate(false, strMsg);
            }

            // signal the main application thread that the operation is complete
            m_allDone.Set();
        }

        /// <summary>
        /// Like the read callback: forwards the result, reports a WebException, and always sets the
        /// event.
        /// </summary>
        private void MyWriteCallBack(IAsyncResult p_asyncResult)
        {
            try
            {
                if (m_writeDelegate != null)
                    m_writeDelegate(p_asyncResult);
            }
            catch (WebException webEx)
            {
                string strMsg = "nWriteCallBack Exception raised!\nMessage: " + webEx.Message + "\nStatus: " + webEx.Status;
                if (m_errorDelegate != null) m_errorDelegate(false, strMsg);
            }

            // signal the main application thread that the operation is complete
            m_allDone.Set();
        }
    }
}
