namespace EvvoNia.Savage.Core
{
  // Connection state of the multiroom device.
  public enum SavageState
  {
    /// <summary>
    /// NotConfigured is value 0, so an unset field reads as not configured.
    /// </summary>
    NotConfigured,
    Connecting,
    Online,
    Disconnected
  }
}
