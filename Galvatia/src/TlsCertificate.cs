using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Fixes how account requests check the server: only https requests to the given origin are
/// prepared, and each one accepts only a certificate whose chain is valid for that host, whatever
/// process-wide callback is set. After Dispose no certificate is accepted.
/// </summary>
internal sealed class TlsCertificate : IDisposable
{
    readonly Uri origin;
    volatile bool disposed;

    public TlsCertificate(string origin)
    {
        Uri parsed;
        if (Uri.TryCreate(origin, UriKind.Absolute, out parsed) && parsed.Scheme == Uri.UriSchemeHttps) this.origin = parsed;
    }

    public bool ConfigureRequest(HttpWebRequest request)
    {
        if (disposed || origin == null || request == null) return false;
        Uri target = request.RequestUri;
        // Scheme, host and port must be the origin's, so the check below is made for that host.
        if (target.Scheme != Uri.UriSchemeHttps || Uri.Compare(target, origin, UriComponents.SchemeAndServer,
            UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0) return false;
        request.ServerCertificateValidationCallback = Approves;
        return true;
    }

    bool Approves(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
    {
        // None means a trusted chain and a name that matches the requested host.
        return !disposed && certificate != null && errors == SslPolicyErrors.None;
    }

    public void Dispose()
    {
        disposed = true;
    }
}
