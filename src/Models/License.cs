namespace Copyra.Models;

/// <summary>
/// 授权证书的内容（签名校验后的 payload）
/// </summary>
public class LicenseInfo
{
    public string LicenseKey { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string MachineFingerprint { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}

/// <summary>
/// 服务器签发的激活证书：Base64 payload 与其签名
/// </summary>
public class ActivationCertificate
{
    public string Payload { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}

public class ActivationResult
{
    public bool Success { get; set; }
    public ActivationError Error { get; set; }
    public string? ErrorMessage { get; set; }
}

public class TrialResult
{
    public bool Success { get; set; }
    public DateTime TrialStartedAt { get; set; }
    public string? ErrorMessage { get; set; }
}

public class MachineStatusResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class LicenseValidationResult
{
    public bool Success { get; set; }
    public bool IsValid { get; set; }
    public bool IsRevoked { get; set; }
    public string? ErrorMessage { get; set; }
}
