/*
 * Immutable result of a successful join: policy, management and backup servers, tokens, schedule,
 * scope and instant-backup flag.
 */
namespace Zenratec.Hdpb.Agent.Wpf.Join;

public record JoinInfo(
    string PolicyId,
    string PolicyName,
    string ManagementServerName,
    string ManagementServerHostname,
    string BackupServerName,
    string BackupServerHostname,
    string BackupServerUrl,
    string AccessToken,
    string RefreshToken,
    object Schedule,
    object BackupScope,
    bool BackupInstantly);
