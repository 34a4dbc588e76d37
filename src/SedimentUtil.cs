/*
 * Destroys a Unity object with Destroy while playing and with DestroyImmediate otherwise, because
 * deferred Destroy is not allowed in edit mode.
 */
using UnityEngine;

#nullable enable

namespace Brivatia
{
  public static class SedimentUtil
  {
    public static void DestroyObjectAppropriately(UnityEngine.Object obj)
    {
      if (Application.IsPlaying(obj))
      {
        UnityEngine.Object.Destroy(obj);
      }
      else
      {
        UnityEngine.Object.DestroyImmediate(obj);
      }
    }
  }
}
#nullable restore
