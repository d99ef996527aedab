/*
 * Runs named repeating or one-shot timers in an ASP.NET application, using HttpRuntime.Cache
 * expiry as the clock. Each timer object is stored under the prefix plus its name with no
 * expiration. A separate dummy sync entry is stored with a sliding expiration equal to the
 * interval, and since nothing reads it, it expires and the cache calls OnTimerRemoveCallBack. That
 * callback runs the registered handlers, then re-adds the sync entry for an infinite timer or
 * drops the stored timer for a one-shot. Setup, lookup, removal and every tick share the static
 * lock objSync.
 */
using System;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Caching;
using System.Text;

namespace Taldavio.Web.Timer
{
    /// <summary>
    /// Returned through FailureCause on success, so callers of SetTimer and SetStopper get a
    /// non-null exception object either way and must use the bool result to tell success from
    /// failure.
    /// </summary>
    public class NoException : Exception
    {
        public NoException() : base("No Exception occured.") { }
    }
    /// <summary>
    /// Receives the local time the tick ran, the timer's name and the timer itself, so a handler
    /// can call Disable or ResetTimerCallBack on it.
    /// </summary>
    public delegate void TimerCallBack(DateTime time, String TimerName, IISTimer timer);
    /// <summary>
    /// Receives the exception caught during a tick and the label "OnTimerCallBack" naming where it
    /// was caught.
    /// </summary>
    public delegate void ExcpetionOccured(Exception exp, String methood);
    /// <summary>
    /// An instance stays alive through the cache entry that stores it; Interval and Infinite are
    /// read again on each tick, so changes to them apply from the next re-arm.
    /// </summary>
    public class IISTimer
    {
        /// <summary>
        /// Static lock shared by all timers and held while the user handlers run, so a slow handler
        /// delays setup, lookup and the ticks of every other timer.
        /// </summary>
        private static Object objSync = new Object();
        /// <summary>
        /// A timer named "Jobs" is stored under "Taldavio.com.Jobs", and its sync entry under
        /// "Taldavio.com.Jobs.sync".
        /// </summary>
        private static String _Prefix = "Taldavio.com.";
        private static bool _IsLogEnabled = false;

        private long _Interval;
        private String _TimerName;
        private bool _Infinite, _Enabled;
        /// <summary>
        /// Logging state is static and shared by every timer, and it is changed without taking
        /// objSync.
        /// </summary>
        private static String _LogFileName;
        /// <summary>
        /// Set by BeginRemove so the callback raised by removing the sync entry returns at once
        /// instead of being taken as a tick.
        /// </summary>
        private Boolean Destroying = false;

        /// <summary>
        /// Multicast delegate built with +=; if one handler throws, the later handlers in the list
        /// are skipped for that tick and the exception goes to _OnException.
        /// </summary>
        internal TimerCallBack _OnTimerCall;
        internal ExcpetionOccured _OnException;
        internal Guid UID = Guid.NewGuid();
        /// <summary>
        /// Key of the expiring cache entry; SetTimerProperties assigns it as the stored key plus
        /// ".sync", and the public constructors leave it unset.
        /// </summary>
        internal string SyncKey;

        /// <summary>
        /// New timers start disabled, with interval 0 and no handlers.
        /// </summary>
        public IISTimer()
        {
            _TimerName = "Undefined";
            _Infinite = false;
            _Interval = 0;
            _Enabled = false;
            LogInfo("New " + _TimerName + " Timer Created...", this);
        }

        public IISTimer(String TimerName)
        {
            _TimerName = TimerName;
            _Infinite = false;
            _Interval = 0;
            _Enabled = false;
            LogInfo("New " + _TimerName + " Timer Created...", this);
        }

        /// <summary>
        /// The flag must be set before the removal, because removing the sync entry raises
        /// OnTimerRemoveCallBack, which would otherwise fire the handlers or re-arm the timer.
        /// </summary>
        private void BeginRemove()
        {
            this.Destroying = true;
            System.Web.HttpRuntime.Cache.Remove(this.SyncKey);
        }

        /// <summary>
        /// Arms the timer by adding the sync entry with a sliding expiration of Interval. Cache.Add
        /// keeps an existing entry unchanged, so while an entry is still pending its old expiry
        /// stands. With Interval 0 the span equals Cache.NoSlidingExpiration, so the entry never
        /// expires and the timer never ticks.
        /// </summary>
        public void Enable()
        {
            LogInfo(_TimerName + " timer status was set as ENABLED ...", this);
            _Enabled = true;
            // Start a new timer
            System.Web.HttpRuntime.Cache.Add(
               SyncKey,
               new Object(),
               null,
               Cache.NoAbsoluteExpiration,
               TimeSpan.FromMilliseconds(_Interval),
               CacheItemPriority.NotRemovable,
               new CacheItemRemovedCallback(OnTimerRemoveCallBack));
        }

        /// <summary>
        /// Only clears the flag. The pending sync entry still expires, but the callback then
        /// neither fires nor re-arms, so ticking stops until Enable adds the entry again.
        /// </summary>
        public void Disable()
        {
            LogInfo(_TimerName + " timer status was set as DISABLED ...", this);
            _Enabled = false;
        }

        #region Reader Properties
        public String Name
        {
            get { return this._TimerName; }
        }
        public bool IsEnabled
        {
            get { return this._Enabled; }
        }
        #endregion

        #region Get/Set

        public bool Infinite
        {
            get { return _Infinite; }
            set { _Infinite = value; }
        }
        public Int64 Interval
        {
            get { return _Interval; }
            set
            {
                // Negative values are clamped, so -500 becomes 0, which leaves an enabled timer
                // with no expiry.
                if (value < 0)
                    _Interval = 0;
                else
                    _Interval = value;
            }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Handlers accumulate: if SetTimer is called again on an existing name with the same
        /// delegate, that delegate is added again and then runs once per addition on each tick.
        /// </summary>
        public void AddCallBack(TimerCallBack CallBack)
        {
            LogInfo("Add Timer CallBack :" + CallBack.Method.Name, this);
            this._OnTimerCall += CallBack;
        }

        public void AddExceptionCallBack(ExcpetionOccured ExceptionCallBack)
        {
            LogInfo("Add Exception CallBack :" + ExceptionCallBack.Method.Name, this);
            this._OnException += ExceptionCallBack;
        }

        /// <summary>
        /// Creates or updates the timer stored under the name while holding objSync. A new timer
        /// gets its sync key, settings and handlers, then is enabled and stored. An existing timer
        /// is disabled, taken out of the cache, updated, re-enabled and stored again. Returns true
        /// with a NoException, or false with the caught exception.
        /// </summary>
        private static bool SetTimerProperties(String TimerName,
           Int64 Interval,
           bool Infinite,
           TimerCallBack CallBack,
           ExcpetionOccured ExceptionCallBack,
           out Exception FailureCause
           )
        {
            Monitor.Enter(objSync);
            IISTimer timer = null;
            LogInfo("Set Timer Properties " + TimerName + "...", null);
            try
            {
                // Look for timer by same name
                timer = HttpRuntime.Cache.Get(_Prefix + TimerName) as IISTimer;
                if (timer == null)
                {
                    // New timer
                    timer = new IISTimer(TimerName);
                    timer.SyncKey = _Prefix + TimerName + ".sync"; //Generation of sync key
                    timer.Interval = Interval;
                    timer.Infinite = Infinite;
                    if (CallBack != null)
                        timer.AddCallBack(CallBack);
                    if (ExceptionCallBack != null)
                        timer.AddExceptionCallBack(ExceptionCallBack);
                    // now enable it so that it would be added to cahce
                    timer.Enable();
                    // now save the config for persistence
                    System.Web.HttpRuntime.Cache.Add(_Prefix + TimerName,
                       timer, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null);
                }
                else
                {
                    // Update the settings
                    timer.Disable();
                    // remove timer from cache first
                    System.Web.HttpRuntime.Cache.Remove(_Prefix + TimerName);
                    //Now update
                    timer.Interval = Interval;
                    timer.Infinite = Infinite;
                    if (CallBack != null)
                        timer.AddCallBack(CallBack);
                    if (ExceptionCallBack != null)
                        timer.AddExceptionCallBack(ExceptionCallBack);
                    timer.Enable();
                    System.Web.HttpRuntime.Cache.Add(_Prefix + TimerName,
                       timer, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null);
                }
                // Both paths have already added this key through Enable, and Cache.Add leaves an
                // existing entry in place, so this arms nothing more.
                System.Web.HttpRuntime.Cache.Add(timer.SyncKey,
                   new Object(),
                   null,
                   Cache.NoAbsoluteExpiration,
                   TimeSpan.FromMilliseconds(timer.Interval),
                   CacheItemPriority.NotRemovable,
                   new CacheItemRemovedCallback(timer.OnTimerRemoveCallBack));
                FailureCause = new NoException();
            }
            catch (Exception exp)
            {
                LogError(exp, null);
                FailureCause = exp;
                // The lock is released on this path as well, since the method returns early from
                // the catch.
                Monitor.Exit(objSync);
                return false;
            }
            LogInfo("Properties Set Successfully...", null);
            Monitor.Exit(objSync);
            return true;
        }

        /// <summary>
        /// The SetTimer overloads pass Infinite as true, so the sync entry is re-added after each
        /// tick; the SetStopper overloads pass false, so that timer fires once and is then dropped.
        /// </summary>
        public static bool SetTimer(String TimerName, Int64 Interval, TimerCallBack CallBack, out Exception FailureCause)
        {
            LogInfo("***\tAddTimer " + TimerName + "...", null);
            return SetTimerProperties(TimerName, Interval, true, CallBack, null, out FailureCause);
        }

        public static bool SetTimer(String TimerName, Int64 Interval, TimerCallBack CallBack, ExcpetionOccured ExceptionCallBack, out Exception FailureCause)
        {
            LogInfo("Add Timer " + TimerName + "...", null);
            return SetTimerProperties(TimerName, Interval, true, CallBack, ExceptionCallBack, out FailureCause);
        }

        public static bool SetStopper(String TimerName, Int64 Interval, TimerCallBack CallBack, ExcpetionOccured ExceptionCallBack, out Exception FailureCause)
        {
            LogInfo("Add Stopper " + TimerName + "...", null);
            return SetTimerProperties(TimerName, Interval, false, CallBack, ExceptionCallBack, out FailureCause);
        }

        public static bool SetStopper(String TimerName, Int64 Interval, TimerCallBack CallBack, out Exception FailureCause)
        {
            LogInfo("Add Stopper " + TimerName + "...", null);
            return SetTimerProperties(TimerName, Interval, false, CallBack, null, out FailureCause);
        }

        /// <summary>
        /// Returns null when no timer is stored under the name; Exists turns that into false.
        /// </summary>
        public static IISTimer GetTimer(String TimerName)
        {
            IISTimer timer = null;
            Monitor.Enter(objSync);
            timer = System.Web.HttpRuntime.Cache.Get(_Prefix + TimerName) as IISTimer;
            Monitor.Exit(objSync);
            return timer;
        }

        public static bool Exists(String TimerName)
        {
            // Null or empty names are rejected before any cache access.
            if (String.IsNullOrEmpty(TimerName))
                return false;

            if (GetTimer(TimerName) != null)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Removes the sync entry and the stored timer under the lock. Returns false if that work
        /// throws, including when no timer is stored under the name, because the null result then
        /// fails at BeginRemove.
        /// </summary>
        public static bool RemoveTimer(String TimerName)
        {
            LogInfo("Start removing timer " + TimerName, null);
            Monitor.Enter(objSync);
            bool State = false;
            try
            {
                IISTimer timer = System.Web.HttpRuntime.Cache[_Prefix + TimerName] as IISTimer;
                LogInfo("Removing timer " + TimerName, timer);
                timer.BeginRemove();
                System.Web.HttpRuntime.Cache.Remove(_Prefix + TimerName);
                State = true;
            }
            catch (Exception exp)
            {
                LogError(exp, null);
            }
            Monitor.Exit(objSync);
            LogInfo("Finished removing timer " + TimerName, null);
            return State;
        }

        /// <summary>
        /// Replaces the whole handler list rather than adding to it; passing null leaves the timer
        /// ticking with nothing to call.
        /// </summary>
        public void ResetTimerCallBack(TimerCallBack CallBack)
        {
            _OnTimerCall = CallBack;
        }

        public void ResetExceptionCallBack(ExcpetionOccured ExceptionCallBack)
        {
            _OnException = ExceptionCallBack;
        }

        #endregion

        #region Logging ...
        /// <summary>
        /// Appends one tab-separated line: timestamp, level, timer id as a braced GUID or UNKNOWN,
        /// and the text. Any file error is swallowed, so logging cannot break a tick.
        /// </summary>
        private static void LogInfo(String LogEntry, IISTimer timer)
        {
            if (_IsLogEnabled == true)
            {
                String timerid = (timer != null) ? timer.UID.ToString("B") : "UNKNOWN";
                try
                {
                    // The hh and tt specifiers give a 12-hour clock with an AM/PM marker.
                    File.AppendAllText(_LogFileName, DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fff tt") + "\tINFO\t" +
                       timerid + '\t' + LogEntry + "\r\n");
                }
                catch { }
            }
        }

        private static void LogWarning(String LogEntry, IISTimer timer)
        {
            if (_IsLogEnabled == true)
            {
                String timerid = (timer != null) ? timer.UID.ToString("B") : "UNKNOWN";
                try
                {
                    File.AppendAllText(_LogFileName, DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fff tt") + "\tWARNING\t" +
                       timerid + '\t' + LogEntry + "\n\r");
                }
                catch { }
            }
        }

        /// <summary>
        /// Collects the message and stack trace of the exception and of its direct inner exception,
        /// then writes them as one EXCEPTION entry prefixed with asterisks, but only when logging
        /// is on.
        /// </summary>
        private static void LogError(Exception e, IISTimer timer)
        {
            StringBuilder ErrorDetails = new StringBuilder();
            ErrorDetails.Append("Exception :" + e.Message + "\n");
            ErrorDetails.Append("\tStack Trace :" + e.StackTrace + "\n");
            if (e.InnerException != null)
            {
                ErrorDetails.Append("\tInner Exception :" + e.InnerException.Message + "\n");
                ErrorDetails.Append("\tStack Trace :" + e.InnerException.StackTrace + "\n");
            }
            if (_IsLogEnabled == true)
            {
                try
                {
                    String timerid = (timer != null) ? timer.UID.ToString("B") : "UNKNOWN";
                    File.AppendAllText(_LogFileName, "*****\t" + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fff tt") + "\tEXCEPTION\t" +
                       timerid + '\t' + ErrorDetails.ToString() + "\n\r");
                }
                catch { }
            }
        }
        #endregion

        #region Logging Control Methods
        /// <summary>
        /// A second call while logging is on is ignored, so the file name can change only after
        /// StopLogging.
        /// </summary>
        public static void StartLogging(String LogFileName)
        {
            if (_IsLogEnabled == true)
                return;
            _LogFileName = LogFileName;
            _IsLogEnabled = true;

            LogInfo("\t*****************************************", null);
            LogInfo("IISTimer 1.1.0.2 Log Started...", null);
        }
        /// <summary>
        /// The stop message is written before the flag is cleared, so it still reaches the file.
        /// </summary>
        public static void StopLogging()
        {
            LogInfo("IISTimer Log Stoppped...", null);
            _IsLogEnabled = false;
        }
        #endregion

        #region CallBack
        /// <summary>
        /// Cache removal callback for the sync entry. It does not check the removal reason, so any
        /// removal of that entry counts as a tick unless Destroying is set.
        /// </summary>
        public void OnTimerRemoveCallBack(String key, Object obj, CacheItemRemovedReason reason)
        {
            try
            {
                // Checked before taking the lock, so a timer being removed does nothing at all.
                if (this.Destroying == true)
                    return;
                Monitor.Enter(objSync);
                // A disabled timer neither fires nor re-arms here, and that is what stops it.
                if (_Enabled == true)
                {
                    // Fire Timer Event
                    if (_OnTimerCall != null)
                    {
                        try
                        {
                            LogInfo("Before " + _TimerName + " CallBack method call...", null);
                            // Handlers run inside objSync. A thrown exception is logged and passed
                            // to _OnException, and errors from that handler are only logged, so
                            // the re-arm below still happens.
                            _OnTimerCall(DateTime.Now, _TimerName, this);
                            LogInfo("After " + _TimerName + " CallBack method call...", null);
                        }
                        catch (Exception ex)
                        {
                            LogError(ex, null);
                            if (_OnException != null)
                            {
                                try
                                {
                                    LogInfo("Before Exception CallBack method call...", null);
                                    _OnException(ex, "OnTimerCallBack");
                                    LogInfo("After Exception CallBack method call...", null);
                                }
                                catch (Exception exx)
                                {
                                    LogError(exx, null);
                                }
                            }
                        }
                    }
                    // Re-adding the same key with the same callback is what makes the timer
                    // repeat; the new span uses the current _Interval.
                    if (_Infinite == true)
                        System.Web.HttpRuntime.Cache.Add(SyncKey, new Object(), null, Cache.NoAbsoluteExpiration,
                           TimeSpan.FromMilliseconds(_Interval), CacheItemPriority.NotRemovable, new CacheItemRemovedCallback(OnTimerRemoveCallBack));
                    else
                    {
                        try
                        {
                            // A one-shot timer drops its stored object here, so GetTimer and
                            // Exists then report no timer under the name.
                            System.Web.HttpRuntime.Cache.Remove(_Prefix + _TimerName);
                        }
                        catch (Exception exp)
                        {
                            LogError(exp, null);
                        }
                    }
                }
                Monitor.Exit(objSync);
            }
            catch (Exception exp)
            {
                // Errors outside the handler calls, such as a failing re-add, end up here and are
                // passed to _OnException in the same way.
                LogWarning("Cache Remove CallBack Failure ....", null);
                LogError(exp, null);
                if (_OnException != null)
                {
                    try
                    {
                        LogInfo("Before Exception CallBack method call...", null);
                        _OnException(exp, "OnTimerCallBack");
                        LogInfo("After Exception CallBack method call...", null);
                    }
                    catch (Exception exx)
                    {
                        LogError(exx, null);
                    }
                }
                // The throw may have come after Monitor.Enter, so the lock is released here too.
                if (Monitor.IsEntered(objSync))
                    Monitor.Exit(objSync);
            }
        }
        #endregion

    }
}
