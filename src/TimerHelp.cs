/*
 * Wraps System.Timers.Timer in helpers that run an action once after a delay or repeatedly at a
 * fixed interval. SetInterval returns its timer so the caller can stop it, and actions run on
 * thread-pool threads rather than the caller's thread.
 */
using System;

using System.Timers;

namespace camera.utils
{
    class TimerHelp
    {
        /// <summary>
        /// 使用timer使action执行延时n毫秒
        /// 只执行一次，Elapsed有一种方式可以设置Enabled了,为false不用timer.Stop()
        /// 这时 Autoreset也可设置成默认的true
        /// </summary>
        public static void SetTimeout(double interval, Action action)
        {
            var timer = new Timer(interval);
            timer.Elapsed += (sender, e) =>
            {
                // Disabling before calling the action stops further ticks, so it runs once even
                // though AutoReset stays true.
                timer.Enabled = false;
                action();

            };
            timer.Enabled = true;
        }


        /// <summary>
        /// 使用timer使action循环执行
        /// interval时间执行一次
        /// timer忽略action执行时间，action执行多久.NET会严格按照interval执行，这样会导致执行间隔不一致，
        ///解决方法可以在action里使用Stop,Async
        ///即使设置了timer.Enabled=false,action正在执行还是会执行的，如果有线程锁就不会继续执行
        ///也可以在action内结束主动决定是否继续runtimer.Enabled=false;
        /// </summary>
        public static Timer SetInterval(double interval, Action<ElapsedEventArgs> action)
        {
            var timer = new Timer(interval);
            timer.Elapsed += (sender, e) =>
            {
                // The event args are passed on so the action can read SignalTime.
                action(e);
            };

            timer.Enabled = true;
            // The caller owns the returned timer and stops it by setting Enabled to false or
            // disposing it.
            return timer;
        }
    }
}
