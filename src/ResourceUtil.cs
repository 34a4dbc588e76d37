/*
 * Track takes a log message and returns without doing anything with it.
 */
using UnityEngine;

namespace Brivatia
{
    public static class ResourceUtil
    {
        public static void Track(string logmsg)
        {
        }
    }
}
