namespace AnyPaste.Core.Sync;

/// <summary>
/// 一条 peer 公钥 pin 记录。窄构造:仅 (appInstanceId, signPublicKey, cryptPublicKey),不复制/不清零。
/// </summary>
public sealed record PeerKeyRecord(string AppInstanceId, byte[] SignPublicKey, byte[] CryptPublicKey);
