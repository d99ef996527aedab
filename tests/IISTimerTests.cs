/*
 * xUnit tests that drive IISTimer through its static calls (SetTimer, SetStopper, GetTimer,
 * Exists, RemoveTimer) and through the members of each timer, counting callback runs in captured
 * locals. Ticks arrive only on the cache's expiry beat, so each test polls with Wait.For and its
 * 60-second deadline. Wait.TwoBeats is used to show that no further tick comes. All timers live in
 * one process-wide cache, so each test uses names of its own and most remove their timers at the
 * end, which keeps the parallel classes from seeing each other's entries.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Taldavio.Web.Timer;
using Xunit;

// Ticks come on the cache's 20-second beat, so the classes run side by side and each test
// waits for its events with a deadline.
[assembly: CollectionBehavior(MaxParallelThreads = -1)]

namespace Taldavio.Web.Timer.Tests
{
    static class Wait
    {
        /// <summary>
        /// Polls every 100 ms until the condition holds or 60 seconds pass, then checks it once
        /// more, so the result is false only when the condition is still false after the deadline.
        /// </summary>
        public static async Task<bool> For(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!condition() && DateTime.Now < end)
                await Task.Delay(100);
            return condition();
        }

        // Past two beats, so any tick that is due has come.
        public static Task TwoBeats() { return Task.Delay(45000); }
    }

    public class RepeatingTimer
    {
        [Fact]
        public async Task BothOverloadsTickAgainAndAgain()
        {
            int ticks = 0, others = 0;
            String seenName = null;
            IISTimer seenTimer = null;
            Exception cause;
            // The callback records the name and the timer it is handed, so the test can check they
            // are the registered name and the same object GetTimer returns.
            Assert.True(IISTimer.SetTimer("repeat", 1000, (time, name, timer) => { seenName = name; seenTimer = timer; ticks++; }, out cause));
            Assert.IsType<NoException>(cause);
            // The overload that also takes an exception handler; reaching two ticks each shows
            // both timers re-arm after firing.
            Assert.True(IISTimer.SetTimer("repeat.handled", 1000, (time, name, timer) => others++, (exp, method) => { }, out cause));
            Assert.IsType<NoException>(cause);
            Assert.True(await Wait.For(() => ticks >= 2 && others >= 2));
            Assert.Equal("repeat", seenName);
            Assert.Same(IISTimer.GetTimer("repeat"), seenTimer);
            IISTimer.RemoveTimer("repeat");
            IISTimer.RemoveTimer("repeat.handled");
        }
    }

    public class Stopper
    {
        [Fact]
        public async Task BothOverloadsFireOnceThenFreeTheName()
        {
            int fired = 0;
            TimerCallBack count = (time, name, timer) => fired++;
            Exception cause;
            Assert.True(IISTimer.SetStopper("stopper", 1000, count, out cause));
            Assert.IsType<NoException>(cause);
            Assert.True(IISTimer.SetStopper("stopper.handled", 1000, count, (exp, method) => { }, out cause));
            Assert.IsType<NoException>(cause);
            // Both stoppers fire once and their names disappear; the shared count reaches 2 only
            // when each has fired.
            Assert.True(await Wait.For(() => fired == 2 && !IISTimer.Exists("stopper") && !IISTimer.Exists("stopper.handled")));
            await Wait.TwoBeats();
            // Still 2 after two more beats, so neither stopper fired a second time.
            Assert.Equal(2, fired);
            // The freed name can be set again, and the new stopper fires, taking the count to 3.
            Assert.True(IISTimer.SetStopper("stopper", 1000, count, out cause));
            Assert.True(await Wait.For(() => fired == 3));
        }
    }

    public class SetAgain
    {
        [Fact]
        public async Task TakesTheNewSettingsAndTicksOn()
        {
            int first = 0, second = 0;
            Exception cause;
            IISTimer.SetTimer("again", 1000, (time, name, timer) => first++, out cause);
            Assert.True(await Wait.For(() => first == 1));
            // Setting a name that is already live returns true and takes the new interval.
            Assert.True(IISTimer.SetTimer("again", 2500, (time, name, timer) => second++, out cause));
            Assert.IsType<NoException>(cause);
            Assert.Equal(2500, IISTimer.GetTimer("again").Interval);
            // Waits until the first callback has run a second time and the new one once.
            Assert.True(await Wait.For(() => first == 2 && second == 1));
            // SetStopper on a live repeating name switches it to one-shot mode, seen as Infinite
            // becoming false.
            Assert.True(IISTimer.SetStopper("again", 1000, null, out cause));
            Assert.False(IISTimer.GetTimer("again").Infinite);
            Assert.True(IISTimer.RemoveTimer("again"));
        }
    }

    public class Lookup
    {
        [Fact]
        public void GivesTheTimerOrNull()
        {
            Exception cause;
            // 600000 ms is ten minutes, so this stopper cannot fire while the test runs.
            IISTimer.SetStopper("lookup", 600000, null, out cause);
            IISTimer timer = IISTimer.GetTimer("lookup");
            // A stopper keeps the given interval, reports Infinite false and starts enabled.
            Assert.Equal(("lookup", 600000L, false, true), (timer.Name, timer.Interval, timer.Infinite, timer.IsEnabled));
            Assert.True(IISTimer.Exists("lookup"));
            Assert.Null(IISTimer.GetTimer("lookup.unset"));
            Assert.False(IISTimer.Exists("lookup.unset"));
            // A timer under "" is kept under the bare prefix, which null reaches too.
            IISTimer.SetStopper("", 600000, null, out cause);
            Assert.False(IISTimer.Exists(""));
            Assert.False(IISTimer.Exists(null));
            // Removed even though Exists cannot see it, so the entry does not stay in the shared
            // cache.
            IISTimer.RemoveTimer("");
            IISTimer.RemoveTimer("lookup");
        }
    }

    public class Removal
    {
        [Fact]
        public async Task StopsTheTicksAndFreesTheName()
        {
            int ticks = 0;
            Exception cause;
            IISTimer.SetTimer("remove", 1000, (time, name, timer) => ticks++, out cause);
            Assert.True(await Wait.For(() => ticks == 1));
            Assert.True(IISTimer.RemoveTimer("remove"));
            Assert.False(IISTimer.Exists("remove"));
            // Two beats with no tick show that removal also cancels the pending tick.
            await Wait.TwoBeats();
            Assert.Equal(1, ticks);
            // A second removal of a name that is gone returns false.
            Assert.False(IISTimer.RemoveTimer("remove"));
        }
    }

    public class PauseAndResume
    {
        [Fact]
        public async Task DisabledTimerSkipsItsTicksUntilEnabled()
        {
            int ticks = 0;
            Exception cause;
            IISTimer.SetTimer("pause", 1000, (time, name, timer) => ticks++, out cause);
            Assert.True(await Wait.For(() => ticks == 1));
            IISTimer timer = IISTimer.GetTimer("pause");
            // Disable keeps the timer registered; only its ticks are skipped.
            timer.Disable();
            Assert.False(timer.IsEnabled);
            await Wait.TwoBeats();
            Assert.Equal(1, ticks);
            timer.Enable();
            // Enable resumes ticking without setting the timer again.
            Assert.True(await Wait.For(() => ticks == 2));
            IISTimer.RemoveTimer("pause");
        }
    }

    public class Handlers
    {
        [Fact]
        public async Task CallBacksAreAddedAndReset()
        {
            int calls = 0, replaced = 0;
            TimerCallBack count = (time, name, timer) => calls++;
            Exception cause;
            IISTimer.SetTimer("callbacks", 1000, count, out cause);
            IISTimer timer = IISTimer.GetTimer("callbacks");
            // The same delegate added a second time runs twice per tick, so calls reaches 2 on the
            // first tick.
            timer.AddCallBack(count);
            // Reset right after the first tick, so a second call can only come from that tick.
            Assert.True(await Wait.For(() => calls >= 1));
            // Replaces every registered callback with one, so count runs no more.
            timer.ResetTimerCallBack((time, name, t) => replaced++);
            Assert.True(await Wait.For(() => replaced == 1));
            // With null there is no callback left, so neither counter moves during the two beats.
            timer.ResetTimerCallBack(null);
            await Wait.TwoBeats();
            Assert.Equal((2, 1), (calls, replaced));
            IISTimer.RemoveTimer("callbacks");
        }

        [Fact]
        public async Task ThrowingCallBackReachesTheExceptionHandlersAndTheTimerGoesOn()
        {
            int handled = 0, reset = 0;
            String method = null;
            ExcpetionOccured handler = (exp, m) => { method = m; handled++; };
            Exception cause;
            // The handler is passed here and also added below, so one throwing tick calls it
            // twice, with the method name "OnTimerCallBack".
            IISTimer.SetTimer("exceptions", 1000, (time, name, timer) => throw new InvalidOperationException(), handler, out cause);
            IISTimer timer = IISTimer.GetTimer("exceptions");
            timer.AddExceptionCallBack(handler);
            // Reset right after the first tick, so a second call can only come from that tick.
            Assert.True(await Wait.For(() => handled >= 1));
            timer.ResetExceptionCallBack((exp, m) => reset++);
            // The replacement handler counting once shows the timer kept ticking after the
            // callback threw.
            Assert.True(await Wait.For(() => reset == 1));
            Assert.Equal((2, "OnTimerCallBack"), (handled, method));
            IISTimer.RemoveTimer("exceptions");
        }
    }

    public class LiveChanges
    {
        [Fact]
        public async Task ZeroIntervalAndFiniteModeEndTheTicks()
        {
            int interval = 0, infinite = 0, tooLong = 0;
            Exception cause;
            IISTimer.SetTimer("interval", 1000, (time, name, timer) => interval++, out cause);
            IISTimer.SetTimer("infinite", 1000, (time, name, timer) => infinite++, out cause);
            // A timer with no callback but a handler, which counts the failed re-arm.
            IISTimer.SetTimer("tooLong", 1000, null, (exp, method) => tooLong++, out cause);
            // A negative interval is stored as 0, and that timer is expected to tick once and then
            // stop.
            IISTimer.GetTimer("interval").Interval = -500;
            // Turning off infinite mode makes the repeating timer fire once and then disappear.
            IISTimer.GetTimer("infinite").Infinite = false;
            // More than the year that the cache allows, so the re-arm throws.
            IISTimer.GetTimer("tooLong").Interval = 400L * 24 * 3600 * 1000;
            Assert.Equal(0, IISTimer.GetTimer("interval").Interval);
            // SetTimer accepts a negative interval for a new name and returns true.
            Assert.True(IISTimer.SetTimer("negative", -500, null, out cause));
            Assert.True(await Wait.For(() => interval == 1 && infinite == 1 && tooLong == 1 && !IISTimer.Exists("infinite")));
            // The failed re-arm let go of the lock, so another thread gets through.
            Assert.True(await Task.Factory.StartNew(() => IISTimer.Exists("tooLong"), TaskCreationOptions.LongRunning).WaitAsync(TimeSpan.FromSeconds(10)));
            await Wait.TwoBeats();
            // After two more beats the changed timers have still ticked only once each.
            Assert.Equal((1, 1), (interval, infinite));
            IISTimer.RemoveTimer("interval");
            IISTimer.RemoveTimer("tooLong");
            IISTimer.RemoveTimer("negative");
        }
    }

    public class Log
    {
        [Fact]
        public void WritesTimestampedStepsUntilStopped()
        {
            String file = Path.GetTempFileName(), ignored = Path.GetTempFileName();
            Exception cause;
            IISTimer.StartLogging(file);
            // A second StartLogging while logging is on is ignored, so the second file stays
            // empty.
            IISTimer.StartLogging(ignored);
            IISTimer.SetStopper("log", 600000, null, out cause);
            IISTimer.RemoveTimer("log");
            // Removing a name that is already gone; the log is expected to hold an EXCEPTION line.
            IISTimer.RemoveTimer("log");
            IISTimer.StopLogging();
            // Logged nothing, because it comes after StopLogging.
            IISTimer.RemoveTimer("log.after");
            String text = File.ReadAllText(file);
            // A line holds the time with milliseconds, one more token, a tab, the level, a tab, a
            // 36-character id in braces, then the message.
            Assert.Matches(@"\d\d:\d\d:\d\d\.\d{3} \S*\tINFO\t\{[0-9a-f-]{36}\}\tNew log Timer Created", text);
            Assert.Matches(@"\d\d:\d\d:\d\d\.\d{3} \S*\tEXCEPTION\tUNKNOWN\tException :", text);
            Assert.Contains("IISTimer Log Stoppped", text);
            Assert.DoesNotContain("log.after", text);
            Assert.Equal("", File.ReadAllText(ignored));
        }
    }

    public class OutsideARequest
    {
        [Fact]
        public async Task TimerSetFromACallBackIsSetAndRuns()
        {
            bool set = false;
            int ran = 0;
            Exception cause, inner = null;
            // The outer stopper's callback sets another stopper from the timer's own thread,
            // outside any request; the inner one must still be set without error and fire.
            IISTimer.SetStopper("outside", 1000, (time, name, timer) =>
               set = IISTimer.SetStopper("outside.inner", 1000, (t, n, x) => ran++, out inner), out cause);
            Assert.True(await Wait.For(() => ran == 1));
            Assert.True(set);
            Assert.IsType<NoException>(inner);
        }
    }
}
