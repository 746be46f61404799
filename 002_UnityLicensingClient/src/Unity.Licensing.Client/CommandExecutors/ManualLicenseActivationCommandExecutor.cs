/*
 * Runs the manual license activation command: it picks one of two actions from the parsed options,
 * runs it, writes progress and results to the given writer, and records the outcome on an
 * analytics span. GetAction checks GenerateActivationFile before GenerateAlfFile, so if both flags
 * are set only the activation file is generated. Each action calls the activation service
 * synchronously and wraps an ExitCode in a Result. RunAsync copies that Result onto the span and
 * then returns the bare ExitCode.
 */
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Analytics.AnalyticEvents;
using Unity.Licensing.Client.Services.LicenseActivation;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.CommandExecutors;

internal class ManualLicenseActivationCommandExecutor : IExecutor
{
    private readonly Options m_Options;
    private readonly TextWriter m_Output;
    private readonly IManualLicenseActivationService m_LicenseActivationService;

    public ManualLicenseActivationCommandExecutor(Options opts, TextWriter consoleOut, IManualLicenseActivationService licenseActivationService)
    {
        m_Options = opts;
        m_Output = consoleOut;
        m_LicenseActivationService = licenseActivationService;
    }

    public async Task<ExitCode> RunAsync()
    {
        var (actionInfo, action) = GetAction(m_Options);

        // When neither flag is set, GetAction returns two nulls, so the command exits with
        // InvalidArguments without opening an analytics span.
        if (actionInfo == null && action == null)
        {
            return ExitCode.InvalidArguments;
        }

        // The span is disposed when RunAsync returns, after the exit code, success flag and reason
        // have been set on it.
        using var clientCliCommandSpan = LicensingClientAnalytics.ClientCliCommandSpan(actionInfo);
        var result = await action.Invoke();

        clientCliCommandSpan.SetExitCode((int)result.Value);
        clientCliCommandSpan.SetIsSuccess(result.Success);
        clientCliCommandSpan.SetReason(result.Error);

        return result.Value;
    }

    private (string? Action, Func<Task<Result<ExitCode>>> Fn) GetAction(Options options)
    {
        if (options.GenerateActivationFile)
        {
            return ("GenerateActivationFile", () => GenerateLicenseActivationFile(options.ActivationFolderPath, options.ActivationProductName, options.ActivationProductVersion));
        }

        if (options.GenerateAlfFile)
        {
            return ("GenerateAlfFile", () => GenerateAlfRequest(options.ActivationFilePath, options.ActivationProductVersion));
        }

        // A (null, null) pair means no matching flag was set, and RunAsync tests for exactly that.
        return (default, default);
    }

    private async Task<Result<ExitCode>> GenerateAlfRequest(string filePath, string unityVersion)
    {
        await m_Output.WriteLineAsync("Generating license activation file ...");

        var result = m_LicenseActivationService.ProcessAlfGenerationRequest(filePath, unityVersion);

        if (result.Success)
        {
            await m_Output.WriteLineAsync(result.Value);
            return Result.Ok(ExitCode.Success);
        }

        await m_Output.WriteLineAsync("Failed to generate ALF file");
        await m_Output.WriteLineAsync(result.Error);
        // The service's own error text goes only to the output; the fixed message in this Result
        // becomes the span's reason.
        return Result.Fail<ExitCode>("Failed to generate ALF file", ExitCode.GenerateLicenseActivationFailed);
    }

    private async Task<Result<ExitCode>> GenerateLicenseActivationFile(string? optionsActivationFolderPath, string? optionsActivationProductName, string? optionsActivationProductVersion)
    {
        await m_Output.WriteLineAsync("Generating license activation file ...");

        var request = new ManualLicenseActivationRequest
        {
            FilePath = optionsActivationFolderPath,
            ProductName = optionsActivationProductName,
            ProductVersion = optionsActivationProductVersion
        };

        // Folder, product name and version are passed as given and may be null, since this method
        // does not check them.
        var result = m_LicenseActivationService.ProcessEntitlementActivationRequest(request);

        if (result.Success)
        {
            await m_Output.WriteLineAsync(result.Value);
            return Result.Ok(ExitCode.Success);
        }

        await m_Output.WriteLineAsync(result.Error);
        return Result.Fail<ExitCode>("Failed to generate license activation file.", ExitCode.GenerateLicenseActivationFailed);
    }
}
