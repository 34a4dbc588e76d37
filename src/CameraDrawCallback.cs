/*
 * Subscribes a draw delegate to the render pipeline's beginCameraRendering event on construction
 * and invokes it for every camera, since ShouldDrawCamera returns true. Stop unsubscribes, and the
 * finalizer calls Stop as a fallback.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

#nullable enable
namespace Brivatia
{
  public class CameraDrawCallback
  {
    readonly GameObject gameObject;
    readonly Action<ScriptableRenderContext, Camera> draw;

    public CameraDrawCallback(GameObject gameObject, Action<ScriptableRenderContext, Camera> draw)
    {
      this.gameObject = gameObject;
      this.draw = draw;
      // The static event holds a delegate to this instance until Stop removes it.
      RenderPipelineManager.beginCameraRendering += Listener;
    }

    public void Stop()
    {
      RenderPipelineManager.beginCameraRendering -= Listener;
    }

    ~CameraDrawCallback()
    {
      Stop();
    }

    void Listener(ScriptableRenderContext context, Camera camera)
    {
      if (ShouldDrawCamera(context, camera)) draw(context, camera);
    }

    bool ShouldDrawCamera(ScriptableRenderContext context, Camera camera) => true;
  }
}
#nullable restore
