// Stand-in for UnityEngine.Networking (Unity engine): real HTTP through System.Net.Http, on a worker thread.
using System.Net.Http;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, HttpMethod.Get);
    }
}
