/*
 * Each frame measures how far the transform moved since the previous frame. It smooths the
 * resulting speed and unit direction with Kalman filters built in Start from q and r.
 */
using UnityEngine;

namespace Brivatia
{
  // Needs to run after SingleSmoothVelocities in the same scene, after the default execution order
  [DefaultExecutionOrder(20)]
  public class SmoothVelocity : MonoBehaviour
  {
    /// <summary>
    /// Read only in Start; later changes do not reach the filters.
    /// </summary>
    public float q = KalmanFilterFloat.DEFAULT_Q;
    public float r = KalmanFilterFloat.DEFAULT_R;
    public float distance;
    public float speed;
    public Vector3 direction;
    Vector3 lastPosition;
    KalmanFilterFloat speedFilter;
    KalmanFilterVector3 directionFilter;

    void Start()
    {
      lastPosition = transform.position;
      speedFilter = new KalmanFilterFloat(q, r);
      directionFilter = new KalmanFilterVector3(q, r);
    }

    void Update()
    {
      // Skips paused frames, where dividing by zero would give infinity; lastPosition is kept, so
      // the next frame measures the full move.
      if (Time.deltaTime == 0.0f) return;

      var newPosition = transform.position;
      var vector = newPosition - lastPosition;
      lastPosition = newPosition;

      distance = vector.magnitude;
      var instantSpeed = distance / Time.deltaTime;

      speed = speedFilter.Update(instantSpeed);    // Smooth

      // Direction keeps its last value while stationary, because a zero vector has no direction.
      if (distance > 0.0f)
      {
        var normal = vector.normalized;
        // Filtering blends unit vectors, which can give a shorter vector, so the result is
        // normalized again.
        direction = directionFilter.Update(normal).normalized;
      }
    }
  }
} // Namespace
