namespace valdario
{
  // an error setting that is used when there's a programmatic typo
  // within solrivik

  internal class InternalError : valdario.TorsaRiaException
  {
    internal InternalError(object relatedObject, string info)
      : base(relatedObject, Error.internalError, info, null)
    {
    }

    /// <summary>
    /// No related object is given, so base receives null for it.
    /// </summary>
    internal InternalError(string info) : base(null, Error.internalError, info, null)
    {
    }
  }
}
