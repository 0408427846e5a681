namespace EvvoNia.Crestron.Licensing
{
  /// <summary>
  /// Unknown is value 0, so an unset verdict reads as Unknown.
  /// </summary>
  public enum LicenseVerdict
  {
    // Nothing received yet.
    Unknown,

    // The licence is valid.
    Ok,

    // No definitive answer obtained yet.
    Pending,

    // The licence was rejected or has expired.
    Revoked
  }
}
