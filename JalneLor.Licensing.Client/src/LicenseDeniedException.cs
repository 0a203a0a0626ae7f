namespace JalneLor.Licensing.Client;

/// <summary>
/// Action refusée par la licence : code, message et statut HTTP de la réponse.
/// </summary>
public sealed class LicenseDeniedException : Exception
{
    public string Code { get; }
    public int Status { get; }

    /// <summary>
    /// Message becomes Exception.Message; Code and Status are kept exactly as given.
    /// </summary>
    public LicenseDeniedException(string code, string message, int status) : base(message)
    {
        Code = code;
        Status = status;
    }
}
