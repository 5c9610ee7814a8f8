/*
 * Stand-in for the game's launcher.exe, a host program that can't be had here: it only reports
 * that it was started and from which folder, so that HeroLink's play button has something to run.
 */
using System;
using System.IO;

class Launcher
{
    static void Main()
    {
        Console.WriteLine("launcher stand-in started in " + Directory.GetCurrentDirectory());
    }
}
