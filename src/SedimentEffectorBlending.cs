namespace Brivatia
{
    // How an effector's geometries combine, passed to the slat shader as an int
    public enum SedimentEffectorBlending
    {
        /// <summary>
        /// Passed as 0 for Additive and 1 for Subtractive.
        /// </summary>
        Additive,
        Subtractive
    }
}
