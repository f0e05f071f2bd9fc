// Stand-in for the Crestron SDK's Crestron.SimplSharp basics (SimplSharpString, CrestronConsole,
// CCriticalSection), which no registry serves: only the members that the project calls, on .NET.
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
    public class SimplSharpString
    {
        private readonly string _value;

        public SimplSharpString(string value)
        {
            _value = value;
        }

        public static implicit operator SimplSharpString(string value)
        {
            return new SimplSharpString(value);
        }

        public override string ToString()
        {
            return _value;
        }
    }

    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }
    }

    public class CCriticalSection : IDisposable
    {
        private readonly object _lock = new object();

        public void Enter()
        {
            Monitor.Enter(_lock);
        }

        public void Leave()
        {
            Monitor.Exit(_lock);
        }

        /// <summary>A monitor holds nothing to free.</summary>
        public void Dispose()
        {
        }
    }
}
