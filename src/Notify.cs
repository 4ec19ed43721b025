/*
 * Writes each given text as one line to standard output.
 */
using System;

namespace LanriZo.Play.Win
{
    public static class Notify
    {
        public static void SendText(string text)
        {
            Console.WriteLine(text);
        }
    }
}
