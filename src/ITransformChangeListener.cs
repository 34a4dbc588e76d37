namespace Brivatia
{
    // Told by the TransformChangeDetector of its GameObject when the transform has changed
    public interface ITransformChangeListener
    {
        /// <summary>
        /// Carries no data about the change, so the listener has to read the transform itself.
        /// </summary>
        void TransformChanged();
    }
}
