namespace BackEnd
{
  /// <summary>Names the BackEnd assembly for the programs and tests that load it.</summary>
  public static class AssemblyMarker
  {
  }
}
