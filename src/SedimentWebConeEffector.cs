using UnityEngine;

public class SedimentWebConeEffector : MonoBehaviour
{
    public Brivatia.SedimentWeb.Action action = Brivatia.SedimentWeb.Action.Recede;
    public float coneAngle = 30.0f;
    public float maxDistance = 5.0f;

    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
        // Recasts every frame from the current world position and forward, so moving the object
        // moves the cone.
        Brivatia.SedimentWebSystem.CastSpotlightOnWeb(transform.position, transform.forward, maxDistance, coneAngle, action);
    }
}
