using System;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

#nullable enable
namespace Brivatia
{
  public class DepthCapture: IDisposable
  {
    Quaternion _rotation;

    public RenderTexture texture
    {
      get => cameraDepthPass.texture;
      set
      {
        // Retargets the depth pass; Dispose never releases this texture, so the caller keeps
        // ownership.
        cameraDepthPass.texture = value;
      }
    }

    public Vector3 position
    {
      get => gameObject.transform.position;
      set
      {
        gameObject.transform.position = value;
      }
    }

    public Quaternion rotation
    {
      get => _rotation;       // NOTE: These are the rotations we pass in, not the transformed ones actually applied to the GameObject.
      set
      {
        _rotation = value;

        // Add a 90 degree forward bias - cameras look along their +Z, so to account for this we add an extra rotation
        gameObject.transform.rotation = _rotation * Quaternion.Euler(90, 0, 0);
      }
    }

    public bool orthographic
    {
      get => camera.orthographic;
      set
      {
        camera.orthographic = value;
      }
    }

    public float nearClipPlane
    {
      get => camera.nearClipPlane;
      set
      {
        camera.nearClipPlane = value;
      }
    }

    public float farClipPlane
    {
      get => camera.farClipPlane;
      set
      {
        camera.farClipPlane = value;
      }
    }

    public float aspect
    {
      get => camera.aspect;
      set
      {
        camera.aspect = value;
      }
    }

    public float orthographicSize
    {
      get => camera.orthographicSize;
      set
      {
        camera.orthographicSize = value;
      }
    }

    public float fieldOfView
    {
      get => camera.fieldOfView;
      set
      {
        camera.fieldOfView = value;
      }
    }

    public int cullingMask
    {
      get => camera.cullingMask;
      set
      {
        camera.cullingMask = value;
      }
    }

    public DepthCapture(RenderTexture texture)
    {
      this.gameObject = new GameObject("DepthCapture");
      this.gameObject.transform.position = Vector3.zero;
      this.gameObject.transform.rotation = Quaternion.identity;
      this.gameObject.transform.localScale = Vector3.one;
      // Hidden from the hierarchy and not saved with the scene; Dispose destroys it.
      this.gameObject.hideFlags = HideFlags.HideAndDontSave;

      camera = this.gameObject.AddComponent<Camera>();
      // Disabled so it renders only when Capture calls Render.
      camera.enabled = false;

      customPassVolume = this.gameObject.AddComponent<CustomPassVolume>();
      customPassVolume.AddPassOfType<CameraDepthPass>();
      // Index 0 is the pass just added, as the volume was created empty above.
      cameraDepthPass = (CameraDepthPass) customPassVolume.customPasses[0];

      cameraDepthPass.bakingCamera = camera;
      cameraDepthPass.texture = texture;
    }

    public void Capture()
    {
      camera.Render();
    }

    GameObject gameObject;
    readonly Camera camera;
    readonly CustomPassVolume customPassVolume;
    readonly CameraDepthPass cameraDepthPass;

    bool disposed = false;

    public void Dispose()
    {
      Dispose(true);

      // Take yourself off the Finalization queue to prevent finalization code for this object
      // from executing a second time.
      GC.SuppressFinalize(this);
    }

    public void Dispose(bool disposing)
    {
      // Only the disposing path destroys the GameObject and sets the flag; the finalizer path does
      // nothing.
      if (disposed) return;

      // Dispose managed state (managed objects) if you're calling directly
      // rather than through a finalizer
      if (disposing)
      {
        // Destroy the capture object appropriately
        SedimentUtil.DestroyObjectAppropriately(gameObject);
        // Properties that go through gameObject throw after this point.
        gameObject = null!;

        // Prevent Dispose() from being called again
        disposed = true;
      }
    }

    ~DepthCapture()
    {
      Dispose(false);
    }
  }
}
#nullable restore
