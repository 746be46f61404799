/*
 * Builds the XML license activation request from a product name and version, plus machine details
 * read from an injected context provider. InitializeLicenseActivation validates the inputs, fills
 * a Root model with system info and every raw context entry as an identifier, and adds a machine
 * ID. GenerateRequest then converts that model to an XmlDocument and turns validation failures and
 * XML or serialization exceptions into failed results. The runtime info used for the machine ID
 * can be injected; otherwise it comes from the platform helper.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Xml;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Services.LicenseActivation
{
    public class XmlLicenseActivationRequestGenerator : IXmlLicenseActivationRequestGenerator
    {
        /// <summary>
        /// In the format string, {0} is the action that failed and {1} is the exception message.
        /// For example, it gives "...trying to serialize License Activation Request." followed by
        /// the details on a new line.
        /// </summary>
        static readonly string k_ExceptionMessageTemplate =
            "Exception caught while trying to {0} License Activation Request." + Environment.NewLine +
            " Details: {1}";
        
        readonly ILogger<XmlLicenseActivationRequestGenerator> m_Logger;
        IContextProvider m_ContextProvider;
        IRuntimeInfo m_RuntimeInfo;

        public XmlLicenseActivationRequestGenerator(ILogger<XmlLicenseActivationRequestGenerator> logger,
            IContextProvider context, IRuntimeInfo runtimeInfo = null)
        {
            m_Logger = logger;
            m_ContextProvider = context;
            m_RuntimeInfo = runtimeInfo ?? PlatformHelper.RuntimeInfo;
        }
        
        public Result<XmlDocument> GenerateRequest(string productName, string productVersion)
        {
            m_Logger.LogInformation("Generating License Activation Request...");

            Result<XmlDocument> result;
            try
            {
                var activationLicenseFile =
                    InitializeLicenseActivation(productName, productVersion);
                
                if (activationLicenseFile.Success)
                {
                    var xmlResult = XmlUtils.ConvertToXmlDoc(activationLicenseFile.Value);
                    m_Logger.LogInformation("License Activation Request generated");
                    result = Result.Ok(xmlResult);
                }
                else
                {
                    // invalid input parameters such as product name and product version
                    m_Logger.LogError(activationLicenseFile.Error);
                    result = Result.Fail<XmlDocument>(activationLicenseFile.Error);
                }
            }
            catch (XmlException e)
            {
                var errMessage = string.Format(k_ExceptionMessageTemplate, "parse XML for", e.Message);
                m_Logger.LogError(e, errMessage);
                result = Result.Fail<XmlDocument>(errMessage);
            }
            catch (InvalidOperationException e)
            {
                // InvalidOperationException is treated as a serialization failure; any other
                // exception type is not caught and reaches the caller.
                var errMessage = string.Format(k_ExceptionMessageTemplate, "serialize", e.Message);
                m_Logger.LogError(e, errMessage);
                result = Result.Fail<XmlDocument>(errMessage);
            }

            return result;
        }

        Result<Root> InitializeLicenseActivation(string productName, string productVersion)
        {
            var validInputResult = ValidateInput(productName, productVersion);
            if (!validInputResult.Success)
            {
                return Result.Fail<Root>(validInputResult.Error);
            }

            // This is checked only after the inputs, so bad product values are reported even when
            // no provider was given.
            if (m_ContextProvider == null) {
                return Result.Fail<Root>("Context provider is null.");
            }

            // A missing EnvironmentUser entry becomes an empty user name rather than null.
            if (!m_ContextProvider.TryGetValue("EnvironmentUser", out string user)) {
                user = string.Empty;
            }
            
            // MachineID and Context are created empty here because the identifier list and the
            // machine ID are filled in only after the provider has been read.
            var license = new Root
            {
                License = new License
                {
                    MachineID = new StringValue(),
                    Context = new ContextWithoutDates(),
                },
                SystemInfo = new SystemInfo
                {
                    // input values
                    ProductName = productName,
                    ProductVersion = productVersion,

                    // machine data
                    ComputerModel = m_ContextProvider.GetValueOrNull("DeviceModel"),
                    IsoCode = m_ContextProvider.GetValueOrNull("SystemLanguageISO"),
                    ComputerName = m_ContextProvider.GetValueOrNull("DeviceName"),
                    OperatingSystem = m_ContextProvider.GetValueOrNull("OperatingSystem"),
                    ProcessorCount = m_ContextProvider.GetValueOrNull("ProcessorCount"),
                    ProcessorType = m_ContextProvider.GetValueOrNull("ProcessorType"),
                    UserName = user,
                    OperatingSystemNumeric = m_ContextProvider.GetValueOrNull("OperatingSystemNumeric"),
                    PhysicalMemoryMB = m_ContextProvider.GetValueOrNull("PhysicalMemoryMB")
                }
            };

            // Every entry from the provider's dump is copied as an identifier, with the key as
            // Type and the value as Id, so the request carries all the collected raw data.
            var collecteRawData = m_ContextProvider.Dump();
            license.License.Context.Identifiers
                .AddRange(collecteRawData.Select(kv => new Identifier { Type = kv.Key, Id = kv.Value }));

            // The machine ID is computed from the runtime info together with the same context
            // provider that supplied the fields above.
            var machineIdGenerator = new MachineIdGenerator(m_RuntimeInfo);
            license.License.MachineID.Value = machineIdGenerator.GetMachineId(m_ContextProvider);

            return Result.Ok(license);
        }

        /// <summary>
        /// Checks the both-empty case first so it gets its own message. ("", " ") yields the
        /// combined error, ("Unity", "") yields the version error, and whitespace counts as empty.
        /// </summary>
        static Result ValidateInput(string productName, string productVersion)
        {
            if (string.IsNullOrWhiteSpace(productName) && string.IsNullOrWhiteSpace(productVersion))
            {
                return Result.Fail("Product name and Product version can't both be empty");
            }

            if (string.IsNullOrWhiteSpace(productName))
            {
                return Result.Fail("Product name can't be empty.");
            }

            if (string.IsNullOrWhiteSpace(productVersion))
            {
                return Result.Fail("Product version can't be empty.");
            }

            return Result.Ok();
        }
    }
}
