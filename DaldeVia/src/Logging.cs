using System;

namespace DaldeVia
{
    public static class Logging
    {
        /// <summary>
        /// Writes one tab-separated line to the console: time, type, category, message, details.
        /// </summary>
        static public void LogEvents(string Type, string Category, string Message, string Details)
        {
            Console.WriteLine(string.Format("{0}\t{1}\t{2}\t{3}\t{4}", DateTime.Now, Type, Category, Message, Details));
        }
    }
}
