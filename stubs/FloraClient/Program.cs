// Stand-in for the Flora Client that a release ships: a managed program, so it passes the setup's
// PE check and Mono runs it when Launch starts it. It prints its version and folder; the release
// script sets the version when it builds it.
using System;

static class Program
{
    static void Main()
    {
        Console.WriteLine("Flora Client " + typeof(Program).Assembly.GetName().Version.ToString(3) +
            " running from " + AppDomain.CurrentDomain.BaseDirectory);
    }
}
