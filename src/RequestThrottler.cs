using System;
using System.Net.Http;

namespace ConnectorWFMV3
{
    /// <summary>
    /// Process-wide per-minute request counter shared by every client through the single Instance.
    /// </summary>
    public class RequestThrottler
    {
        private RequestThrottler()
        {
        }

        private static readonly RequestThrottler _instance = new RequestThrottler();

        public static RequestThrottler Instance
        {
            get
            {
                return _instance;
            }
        }

        private const int MAX_NUMBER_OF_REQUESTS_PER_TIME_SPAN = 60;
        private int _current_request_number_per_minute;
        private readonly object _lock = new object();

        // WFM allows for 60 API calls PER minute
        private DateTime _start_of_last_minute_period = DateTime.MinValue;

        /// <summary>
        /// Call this method every time you call an external service to ensure that requests are throttled to not exceed the external service's maximum request limit
        /// </summary>
        public void AllowNewRequest()
        {
            lock (_lock)
            {
                // see if previous time period for 60 requests has passed
                TimeSpan current_time_elapsed = DateTime.UtcNow - this._start_of_last_minute_period;
                double seconds_elapsed = current_time_elapsed.TotalSeconds;
                // Strictly greater than 60 seconds starts a new window, and the first call after a
                // reset counts as request 1. The initial DateTime.MinValue start makes the very
                // first call always take this branch.
                if (seconds_elapsed > 60)
                {
                    // more than one minute has passed, reset counter and let request proceed
                    this._start_of_last_minute_period = DateTime.UtcNow;
                    this._current_request_number_per_minute = 1;
                }
                else if (this._current_request_number_per_minute < MAX_NUMBER_OF_REQUESTS_PER_TIME_SPAN)
                {
                    // less than 60 requests last minute, just let the request proceed
                    this._current_request_number_per_minute++;
                }
                else
                {
                    // apply throttling
                    int seconds_to_wait = MAX_NUMBER_OF_REQUESTS_PER_TIME_SPAN - (int)Math.Floor(seconds_elapsed);
                    if (seconds_to_wait > 0)
                    {
                        System.Threading.Thread.Sleep(seconds_to_wait * 1000);
                    }
                    // reset counter and allow request to proceed
                    this._start_of_last_minute_period = DateTime.UtcNow;
                    this._current_request_number_per_minute = 1;
                }
            }
        }
    }
}
