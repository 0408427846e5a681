namespace EvvoNia.Crestron.Licensing
{
  // What ILicenseTransport.GetAsync returns: the HTTP status code.
  public sealed class LicenseHttpResponse
  {
    public LicenseHttpResponse(int statusCode)
    {
      StatusCode = statusCode;
    }

    public int StatusCode { get; private set; }
  }
}
