using Copyra.Models;

namespace Copyra.Services;

/// <summary>
/// 授权服务接口
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// 获取当前许可证状态
    /// </summary>
    LicenseStatus Status { get; }

    /// <summary>
    /// 获取剩余试用天数
    /// </summary>
    int TrialDaysRemaining { get; }

    /// <summary>
    /// 获取当前许可证信息
    /// </summary>
    LicenseInfo? CurrentLicense { get; }

    /// <summary>
    /// 获取机器指纹
    /// </summary>
    string GetMachineFingerprint();

    /// <summary>
    /// 在线检查设备状态
    /// </summary>
    Task<MachineStatusResult> CheckMachineStatusOnline();

    /// <summary>
    /// 在线注册或恢复试用授权
    /// </summary>
    Task<TrialResult> RegisterOrRestoreTrial();

    /// <summary>
    /// 在线激活许可证
    /// </summary>
    Task<ActivationResult> ActivateOnline(string licenseKey);

    /// <summary>
    /// 在线解绑许可证
    /// </summary>
    Task<ActivationResult> DeactivateOnline();

    /// <summary>
    /// 在线验证许可证
    /// </summary>
    Task<LicenseValidationResult> ValidateLicenseOnline();

    /// <summary>
    /// 授权被撤销事件
    /// </summary>
    event EventHandler<string>? LicenseRevoked;
}
