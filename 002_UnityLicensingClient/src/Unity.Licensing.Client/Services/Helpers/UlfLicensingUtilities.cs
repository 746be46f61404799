using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Ulf;
using Unity.Licensing.EntitlementResolver.License.Xml;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform;
using static Unity.Licensing.Platform.PlatformHelper;
using Unity.Licensing.Platform.SystemInfo;

namespace Unity.Licensing.Client.Services.Helpers
{
    /// <summary>
    /// A helper class for generating and validating ULF license XML.
    /// </summary>
    public static class UlfLicensingUtilities
    {
        /// <summary>
        /// Generates a new ULF license object with context and system information.
        /// </summary>
        /// <param name="context">The context in which the license is being generated.</param>
        /// <param name="unityVersion">The version of Unity for which the license is being generated.</param>
        /// <param name="runtimeInfo">The runtime information of the device generating the license.</param>
        /// <returns>A new ULF license object.</returns>
        public static UlfLicenseXml GenerateUlfLicenseRequest(IContextProvider context, string unityVersion, IRuntimeInfo runtimeInfo)
        {
            if (!context.TryGetValue("EnvironmentUser", out var environmentUser))
                environmentUser = string.Empty;

            runtimeInfo ??= PlatformHelper.RuntimeInfo;

            var ulf = new UlfLicenseXml()
            {
                License = new License
                {
                    Id = "Terms",
                    MachineID = new StringValue
                    {
                        Value = context.GetMachineId(runtimeInfo)
                    },
                    UnityVersion = new StringValue
                    {
                        Value = unityVersion,
                    }
                }
            };

            ulf.SetSystemInfo(context, environmentUser, unityVersion);
            ulf.AddMachineBindings(context, runtimeInfo);

            return ulf;
        }

        /// <summary>
        /// Adds all machine bindings to the provided ULF license.
        /// </summary>
        /// <param name="licenseXml">The ULF license to be modified.</param>
        /// <param name="ctx">The context which contains the Machine Binding values.</param>
        private static void AddMachineBindings(this UlfLicenseXml licenseXml, IContextProvider ctx, IRuntimeInfo runtimeInfo)
        {
            var bindings = licenseXml.License.MachineBindings;

            // Only add MAC address bindings if they are non-empty.
            if (ctx.TryGetValue("Legacy.MachineBinding1", out var macAddress) && !string.IsNullOrEmpty(macAddress))
                bindings.Add(new Binding { Key = 1, Value = macAddress });

            if (ctx.TryGetValue("Legacy.MachineBinding2", out var macAddress2) && !string.IsNullOrEmpty(macAddress2))
                bindings.Add(new Binding { Key = 2, Value = macAddress2 });

            // Only add the Hard Drive Id on Win OS.
            if (runtimeInfo.IsWindows && ctx.TryGetValue("Legacy.MachineBinding4", out var hardDriveId) && !string.IsNullOrEmpty(hardDriveId))
                bindings.Add(new Binding { Key = 4, Value = hardDriveId });

            // We add the Machine Unique ID in these situations:
            // Windows OS: We always collect the Machine_UniqueID.
            // OSX OS: MAC_Address is empty.
            // Other: We do not collect the Machine_UniqueID.
            if (ctx.TryGetValue("Legacy.MachineBinding5", out var machineUniqueId) && !string.IsNullOrEmpty(machineUniqueId) &&
                (runtimeInfo.IsWindows || (runtimeInfo.IsOSX && string.IsNullOrEmpty(macAddress))))
            {
                bindings.Add(new Binding { Key = 5, Value = machineUniqueId });
            }
        }

        /// <summary>
        /// Inserts encrypted timestamps related to Hardware Id 1 and 2 into a <see cref="UlfLicenseXml"/> license.
        /// </summary>
        /// <param name="license">The <see cref="UlfLicenseXml"/> instance representing the license.</param>
        /// <param name="certStore">The <see cref="ILicensePublicKeyCertificateStore"/> instance exposes the Dot Net RSA object that contains the public key.</param>
        /// <param name="context">The <see cref="IContextProvider"/> instance containing the Hardware ID's.</param>
        /// <param name="runtimeInfo">The <see cref="IRuntimeInfo"/> instance representing the runtime information of the underlying platform/operating system.</param>
        public static void InsertTimestamps(this UlfLicenseXml license, ILicensePublicKeyCertificateStore certStore, IContextProvider context, IRuntimeInfo runtimeInfo)
        {
            string publicKeyString = Convert.ToBase64String(certStore.UnityPublicCertificate.RawData).Substring(0, 16);
            int currentTime = (int)new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();

            // Process Hardware Id 1
            string machineId = context.GetMachineId(runtimeInfo);
            string timeStampString = LicenseEncryption.Encrypt(currentTime.ToString(), publicKeyString, machineId);

            license.TimeStamp = new StringValue { Value = timeStampString };

            // Hardware Id 2 is sent only if the machine runs Windows 10 or later.
            if (runtimeInfo.IsWindows10OrGreater)
            {
                // Process Hardware Id 2
                string machineId2 = context.GetMachineId2();
                string timeStampString2 = LicenseEncryption.Encrypt(currentTime.ToString(), publicKeyString, machineId2);
                license.TimeStamp2 = new StringValue { Value = timeStampString2 };
            }
        }

        /// <summary>
        /// Validates the license data.
        /// It checks the timestamps of the Hardware ID's and if the machine bindings match.
        /// </summary>
        /// <param name="license">The license to be validated.</param>
        /// <param name="certStore">The certificate store <see cref="ILicensePublicKeyCertificateStore"/> instance containing the public key certificate.</param>
        /// <param name="context">The context provider <see cref="IContextProvider"/> instance The context provider.</param>
        /// <param name="contextValidator">The context validator <see cref="IContextValidator"/> instance used to validate the contextual binding</param>
        /// <param name="runtimeInfo">The runtime info <see cref="IRuntimeInfo"/> instance containing the runtime information of the underlying platform/operating system.</param>
        /// <returns>Result based on validation.</returns>
        public static Result ValidateLicenseData(this UlfLicense license, ILicensePublicKeyCertificateStore certStore, IContextProvider context, IContextValidator contextValidator, IRuntimeInfo runtimeInfo)
        {
            var entitlementGroup = new UlfLicenseEntitlementGroup(license);

            if (entitlementGroup.ValidTo.HasValue && !license.NoHardwareCheck)
            {
                // We need to convert the certificate data to a string in order for the
                // public key to be used as the decryption key.
                string publicKeyString = Convert.ToBase64String(certStore.UnityPublicCertificate.RawData).Substring(0, 16);
                var result = ValidateTimeStamps(runtimeInfo, context, license.TimeStamp, license.TimeStamp2, publicKeyString);

                // Return error if timestamps validation fails.
                if (!result.Success)
                    return result;
            }

            // Check machine bindings.
            return contextValidator.IsValidInContext(entitlementGroup, null) ?
                Result.Ok() : Result.Fail("Machine bindings don't match");
        }

        /// <summary>
        /// Validates the timestamps in the license data.
        /// </summary>
        /// <param name="runtimeInfo">The runtime info instance containing the runtime info of the underlying platform/OS.</param>
        /// <param name="context">The context provider instance containing the Hardware ID's.</param>
        /// <param name="encryptedTimestamp">The encrypted timestamp for validation related to Hardware ID 1.</param>
        /// <param name="encryptedTimestamp2">The encrypted timestamp for validation related to Hardware ID 2.</param>
        /// <param name="key">The public key used for decryption.</param>
        /// <returns>Result based on validation.</returns>
        private static Result ValidateTimeStamps(IRuntimeInfo runtimeInfo, IContextProvider context, string encryptedTimestamp, string encryptedTimestamp2, string key)
        {
            // Get machine ID from context
            var machineId1 = context.GetMachineId(runtimeInfo);
            // Validate timestamp for Hardware Id 1
            if (!VerifyTimeStamp(encryptedTimestamp, key, machineId1))
                return Result.Fail("TimeStamp validation failed");

            // Hardware Id 2 is sent only if the machine runs Windows 10 or later.
            if (runtimeInfo.IsWindows10OrGreater && encryptedTimestamp2 != null)
            {
                // Get machine ID for Hardware Id 2
                var machineId2 = context.GetMachineId2();
                // Validate
                if (!VerifyTimeStamp(encryptedTimestamp2, key, machineId2))
                    return Result.Fail("TimeStamp2 validation failed");
            }

            // Return success if both validations pass
            return Result.Ok();
        }

        /// <summary>
        /// Validates a timestamp to ensure it is not more than 24 hours in the future.
        /// </summary>
        /// <param name="encryptedTimestamp">The encrypted timestamp which includes the Unix time when the HWID was first seen</param>
        /// <param name="key">The public key used for decryption.</param>
        /// <param name="machineId">The machine ID of the currently running device</param>
        /// <returns>True if the timestamp is valid, otherwise false.</returns>
        private static bool VerifyTimeStamp(string encryptedTimestamp, string key, string machineId)
        {
            if (encryptedTimestamp == null)
                return true;

            // Decrypt the timestamp using public key and machine ID
            string decryptedTimeStampString = LicenseEncryption.Decrypt(encryptedTimestamp, key, machineId);

            if (string.IsNullOrEmpty(decryptedTimeStampString))
                return false;

            // Parse the decrypted timestamp string to int
            if (!int.TryParse(decryptedTimeStampString, out int decryptedTimeStamp))
                return false;

            long currentUnixTime = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // Make sure encryptedTimeStamp is in fact a valid timestamp
            if (decryptedTimeStamp <= 0)
                return false;

            // Check that the decrypted timestamp is not more than 24 hours in the future
            return currentUnixTime > decryptedTimeStamp - TimeSpan.FromDays(1).TotalSeconds;
        }

        /// <summary>
        /// Reads and validates a ULF license XML stream into a <see cref="UlfLicenseXml"/>.
        /// </summary>
        public static Result<UlfLicenseXml> ReadUlfLicenseXml(Stream ulfStream, ILicensePublicKeyCertificateStore certificateStore)
        {
            try
            {
                var xmlSchemaValidator = new UlfLicenseXmlSchemaValidator(certificateStore?.UlfLicensePublicCertificate);
                var reader = new UlfXmlReader(xmlSchemaValidator);
                var license = reader.Read(ulfStream, true, false);
                return Result.Ok(license);
            }
            catch (Exception ex)
            {
                return Result.Fail<UlfLicenseXml>($"Cannot load ULF license: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Reads and validates a ULF license XML file into a <see cref="UlfLicenseXml"/>.
        /// </summary>
        public static async Task<Result<UlfLicenseXml>> ReadUlfLicenseXml(string ulfPath, ILicensePublicKeyCertificateStore certificateStore)
        {
            try
            {
                await using var fileStream = File.OpenRead(ulfPath);
                return ReadUlfLicenseXml(fileStream, certificateStore);
            }
            catch (Exception ex)
            {
                return Result.Fail<UlfLicenseXml>($"Unable to open license file ({ulfPath}): {ex.Message}", null);
            }
        }

        /// <summary>
        /// Reads and validates a ULF license XML stream into a <see cref="UlfLicense"/>.
        /// </summary>
        public static Result<UlfLicense> ReadUlfLicense(Stream ulfStream, ILicensePublicKeyCertificateStore certificateStore)
        {
            var result = ReadUlfLicenseXml(ulfStream, certificateStore);
            return result.Success ? Result.Ok(new UlfLicense(result.Value)) : Result.Fail<UlfLicense>(result.Error, null);
        }

        /// <summary>
        /// Reads and validates a ULF license XML file into a <see cref="UlfLicense"/>.
        /// </summary>
        public static async Task<Result<UlfLicense>> ReadUlfLicense(string ulfPath, ILicensePublicKeyCertificateStore certificateStore)
        {
            try
            {
                await using var fileStream = File.OpenRead(ulfPath);
                return ReadUlfLicense(fileStream, certificateStore);
            }
            catch (Exception ex)
            {
                return Result.Fail<UlfLicense>($"Unable to open license file ({ulfPath}): {ex.Message}", null);
            }
        }
    }
}
