using System;

namespace MWImporter
{
  /// <summary>An archive, or one of its resources, that cannot be read: a bad PROJ header, a
  /// truncated table, a resource the archive does not hold.</summary>
  public class MWArchiveLoadException : Exception
  {
    public MWArchiveLoadException(string message) : base(message)
    {
    }
  }
}
