namespace DotUpdater
{
    using System;

    /// <summary>
    /// Writes the updater's messages to the console
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Writes the message as a line
        /// </summary>
        /// <param name="message"></param>
        public void Log(String message)
        {
            Console.WriteLine(message);
        }
    }
}
