/*
 * Holds one fixed public key as PEM text in a compile-time constant, so the key ships inside the
 * assembly and needs no file or setting at run time.
 */
namespace ZaltaNor.Licensing.Cryptography;

/// <summary>
/// Compiled-in RSA public key.
/// </summary>
internal static class EmbeddedPublicKey
{
    /// <summary>
    /// Each line ends in \n, and the BEGIN and END PUBLIC KEY markers are the standard PEM framing
    /// for an encoded public key.
    /// </summary>
    public const string Pem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAxtj0z/w18pEGjg2oX1cG\n" +
        "WxnikELdtjxGJV34APbLpGYFf6GL5pVEC0AYxhxf8YMHfX4WByEDlqZ+lVufj9Ad\n" +
        "p+QcmeX42tHMOllQO9V45dpt4HR5Snqab/ikFfGi0WnCy0F7C74CaT0xwpARNRgK\n" +
        "4uZYfavDr1KpLVftSwGItZyw4FcCsn3fn9l/1mRpKKwfIeJUpz8sT2NSioymlSVi\n" +
        "eTZH0EDgt+dF3O15hbfqra6YAYJW8SKlbyujnkF0gRm/AA+2hmgMMgvY4NZHSA3n\n" +
        "4Dp/9NSJiYiqCvGFV1B/X0yl5ISJYz92jDjAb8vIa4Nq32FtImIXsWkrCplP8ojV\n" +
        "sQIDAQAB\n" +
        "-----END PUBLIC KEY-----\n";
}
