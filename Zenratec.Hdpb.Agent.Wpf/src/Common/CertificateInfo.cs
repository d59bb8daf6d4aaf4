/*
 * Immutable record holding a certificate's name, issuer and expiration time.
 */
namespace Zenratec.Hdpb.Agent.Wpf.Common;

public record CertificateInfo(string Name, string Issuer, DateTime Expiration);
