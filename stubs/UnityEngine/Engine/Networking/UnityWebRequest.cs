// Part of the stand-in for the Unity engine: UnityWebRequest, handed on to HttpClient.
using System;

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequest { }
}
