/*
 * Provides a single Communication object that is created on first access and shared by the whole
 * process.
 */
using System.Windows;

namespace Server
{
    public class Communication
    {
        #region ComPort
        private static readonly object lockObj = new object();

        private static volatile Communication instance;

        public static Communication Instance
        {
            get
            {
                // Double-checked locking: the volatile field makes the unlocked read safe, and the
                // second check inside the lock stops two threads from each creating an instance.
                if (instance == null)
                    lock (lockObj)
                    {
                        if (instance == null) instance = new Communication();
                    }
                return instance;
            }
        }

        public Communication()
        {
        }
        #endregion
    }
}
