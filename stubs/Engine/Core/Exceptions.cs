// Stand-in for the Unity engine (UnityEngine): engine exceptions.
using System;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class MissingComponentException : Exception
    {
        public MissingComponentException(string message) : base(message) { }
    }
}
