/*
 * Converts an AreaConfig2 tree of areas, groups, locks and lock data to and from an SIConfig XML
 * document. The Areas section can be AES-encrypted and the whole document can carry an RSA
 * signature, both optionally. Serialize builds the XML bottom-up, replaces the finished Areas
 * element with Base64 ciphertext when a key is given, then hashes the compact document while its
 * Signature attribute is empty and writes the signature into that attribute. Deserialize works in
 * reverse: it verifies the signature, decrypts Areas, then reads elements through the Get helpers,
 * which turn missing or malformed data into XmlException.
 */
namespace VelviRio
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary> Represents a serializer for the <see cref="AreaConfig2"/> object. </summary>
    internal static class AreaConfig2Serializer
    {
        /// <summary>
        /// Maps null to an empty string because the XAttribute constructor rejects a null value. A
        /// null Name, Equipment or CardId is therefore written as an empty attribute and comes back
        /// as an empty string, not null.
        /// </summary>
        [DebuggerStepThrough]
        private static string NormalizeValue(string value)
        {
            return value ?? string.Empty;
        }

        /// <summary>
        /// Joins the integers with commas and no spaces, for example [3, 7, 12] gives "3,7,12". An
        /// empty list gives an empty string, which the GroupProfile step below treats as no groups.
        /// </summary>
        [DebuggerStepThrough]
        private static string ConvertValue(IList<int> value)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < value.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(",");
                }
                sb.Append(value[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the whole configuration to the stream as one SIConfig element. When aesKey is not
        /// null, the Areas content is encrypted. When privateRsaSignKey has a value, the document
        /// is signed. Encryption runs first, so the signature covers the ciphertext and not the
        /// plaintext areas.
        /// </summary>
        public static void Serialize(Stream stream, AreaConfig2 source, byte[] aesKey, RSAParameters? privateRsaSignKey)
        {
            var areas = new XElement("Areas");

            foreach (var areaItem in source.Areas)
            {
                // Every daylight-saving field becomes its own attribute on DLSConfig. Deserialize
                // reads each of them as required except UseDLS and IsCustomDLS, which default to
                // false.
                var dlsConfig =
                    new XElement("DLSConfig",
                        new XAttribute("TimeZone", areaItem.TimeZone),
                        new XAttribute("UseDLS", areaItem.UseDls),
                        new XAttribute("IsCustomDLS", areaItem.IsCustomDls),
                        new XAttribute("StandardBias", areaItem.StandardBias),
                        new XAttribute("StandardWeek", areaItem.StandardWeek),
                        new XAttribute("StandardDayOfWeek", areaItem.StandardDayOfWeek),
                        new XAttribute("StandardMonth", areaItem.StandardMonth),
                        new XAttribute("DaylightBias", areaItem.DaylightBias),
                        new XAttribute("DaylightWeek", areaItem.DaylightWeek),
                        new XAttribute("DaylightDayOfWeek", areaItem.DaylightDayOfWeek),
                        new XAttribute("DaylightMonth", areaItem.DaylightMonth));

                var groups = new XElement("Groups");
                foreach (var groupItem in areaItem.Groups)
                {
                    groups.Add(new XElement("Group", new XAttribute("GroupId", groupItem.GroupId), new XAttribute("Name", NormalizeValue(groupItem.Name))));
                }

                var locks = new XElement("Locks");
                foreach (var lockItem in areaItem.Locks)
                {
                    var tasks = new XElement("Tasks");
                    foreach (var task in lockItem.Tasks)
                    {
                        tasks.Add(
                            new XElement(
                                "Task",
                                new XAttribute("Action", task.Action),
                                new XAttribute("ExecutionTime", task.ExecutionTime.ToUniversalTime()),
                                new XAttribute("Result", task.Result)));
                    }

                    var deviceData = new XElement("DeviceData");
                    foreach (var deviceItem in lockItem.DeviceData)
                    {
                        deviceData.Add(
                            new XElement(
                                "DeviceItem",
                                new XAttribute("PHI", deviceItem.Phi),
                                new XAttribute("SlaveAddress", deviceItem.SlaveAddress),
                                new XAttribute("Equipment", NormalizeValue(deviceItem.Equipment)),
                                new XAttribute("IsProgammedState", (deviceItem.State & (int)LockDeviceItemState2.Progammed) != 0),
                                new XAttribute("IsErrorState", (deviceItem.State & (int)LockDeviceItemState2.Error) != 0),
                                new XAttribute("IsBatteryWarningState", (deviceItem.State & (int)LockDeviceItemState2.BatteryWarning) != 0),
                                new XAttribute("IsDeactivatedState", (deviceItem.State & (int)LockDeviceItemState2.Deactivated) != 0),
                                new XAttribute("IsPermanentOpenState", (deviceItem.State & (int)LockDeviceItemState2.PermanentOpen) != 0),
                                new XAttribute("Version", NormalizeValue(deviceItem.Version)),
                                new XAttribute("VersionCR", NormalizeValue(deviceItem.VersionCR))));
                    }

                    var accessList = new XElement("AccessList");
                    foreach (var access in lockItem.AccessList)
                    {
                        accessList.Add(
                            new XElement(
                                "AccessItem",
                                new XAttribute("UtcPCTime", access.UtcPcTime.ToUniversalTime()),
                                new XAttribute("UtcLockTime", access.UtcLockTime.ToUniversalTime()),
                                new XAttribute("UtcAccessTime", access.UtcAccessTime.ToUniversalTime()),
                                new XAttribute("CardId", NormalizeValue(access.CardId)),
                                new XAttribute("Reason", NormalizeValue(access.Reason))));
                    }

                    // Every lock setting is written explicitly. Deserialize also supplies a
                    // default for each one, so files that lack a setting still load.
                    var config = new XElement(
                        "Config",
                        new XAttribute("CouplingTime", lockItem.Config.CouplingTime),
                        new XAttribute("CouplingTimeLong", lockItem.Config.CouplingTimeLong),
                        new XAttribute("OfficeModeEnabled", lockItem.Config.OfficeModeEnabled),
                        new XAttribute("OfficeModeThreshold", lockItem.Config.OfficeModeThreshold),
                        new XAttribute("OfficeModeThresholdRelease", lockItem.Config.OfficeModeThresholdRelease),
                        new XAttribute("LogLevel", lockItem.Config.LogLevel),
                        new XAttribute("RecordAccessesEnabled", lockItem.Config.RecordAccessesEnabled),
                        new XAttribute("ToggleDoorStateTimeThreshold", lockItem.Config.ToggleDoorStateTimeThreshold),
                        new XAttribute("EscapeAndReturnEnabled", lockItem.Config.EscapeAndReturnEnabled),
                        new XAttribute("EscapeAndReturnSignalling", lockItem.Config.EscapeAndReturnSignalling),
                        new XAttribute("BeepingEnabled", lockItem.Config.BeepingEnabled),
                        new XAttribute("BatteryWarningEnabled", lockItem.Config.BatteryWarningEnabled),
                        new XAttribute("AccessAtAccessListFullEnabled", lockItem.Config.AccessAtAccessListFullEnabled),
                        new XAttribute("EscapeAndReturnTimeout", lockItem.Config.EscapeAndReturnTimeout));

                    // For an empty group list the attribute value is empty, so GroupProfile is
                    // written with no Groups attribute. Deserialize then falls back to an empty
                    // array.
                    var groupsAttribute = new XAttribute("Groups", ConvertValue(lockItem.GroupProfile.Groups));
                    var groupProfile = !string.IsNullOrWhiteSpace(groupsAttribute.Value)
                        ? new XElement("GroupProfile", groupsAttribute)
                        : new XElement("GroupProfile");

                    // BlackList stays null when the lock has none. XElement ignores null content,
                    // so no BlackList element is written in that case. A non-null but empty list
                    // is written as an empty BlackList element, which keeps the two cases apart on
                    // reading.
                    XElement blackList = null;
                    if (lockItem.BlackList != null)
                    {
                        blackList = new XElement("BlackList");
                        foreach (var item in lockItem.BlackList)
                        {
                            blackList.Add(
                                new XElement(
                                    "BlackListItem",
                                    new XAttribute("CardId", Utilities.ConvertToHexString(item.CardId)),
                                    new XAttribute("ExpiryWeeks", item.ExpiryWeeks)));
                        }
                    }

                    locks.Add(
                        new XElement(
                            "Lock",
                            new XAttribute("DoorCode", NormalizeValue(lockItem.DoorCode.Trim())),
                            new XAttribute("LockId", lockItem.LockId),
                            new XAttribute("Name", NormalizeValue(lockItem.Name)),
                            config,
                            groupProfile,
                            tasks,
                            deviceData,
                            accessList,
                            blackList));
                }

                areas.Add(new XElement("Area", new XAttribute("AreaId", areaItem.AreaId), new XAttribute("Name", NormalizeValue(areaItem.Name)), dlsConfig, groups, locks));
            }

            // encrypt the Areas element, if operator requested
            if (aesKey != null)
            {
                // Setting Value removes all child elements of Areas and replaces them with a
                // single Base64 text node holding the encrypted, unformatted XML of the former
                // Areas element. All area data lives in attributes, so an unencrypted Areas
                // element has no text value. Deserialize relies on this to tell the two forms
                // apart.
                areas.Value = Convert.ToBase64String(Encryptor.EncryptWithAes(Encoding.UTF8.GetBytes(areas.ToString(SaveOptions.DisableFormatting)), aesKey));
            }

            // The attribute is kept in a variable so its value can be filled in after hashing.
            // While the hash is taken it must be empty, which is the exact state Deserialize
            // rebuilds before it verifies.
            var signature = new XAttribute("Signature", string.Empty);
            var siConfig = new XElement(
                "SIConfig",
                new XAttribute("ExportId", source.ExportId),
                new XAttribute("ExportTime", source.ExportTime.ToUniversalTime()),
                new XAttribute("ExpiryTime", source.ExpiryTime.ToUniversalTime()),
                new XAttribute("LastChangedTime", source.LastChangedTime.ToUniversalTime()),
                new XAttribute("Operator", NormalizeValue(source.Operator)),
                new XAttribute("Description", NormalizeValue(source.Description)),
                new XAttribute("SignatureCreator", NormalizeValue(source.SignatureCreator)),
                signature,
                areas,
                new XElement(
                    "SIProjectFile",
                    new XAttribute("FileName", NormalizeValue(source.Project.FileName)),
                    new XAttribute("Version", source.Project.Version),
                    new XAttribute("LastChangeTime", source.Project.LastChangeTime.ToUniversalTime()),
                    new XAttribute("Content", source.Project.Content != null ? Convert.ToBase64String(source.Project.Content) : string.Empty)));

            // create signature?
            if (privateRsaSignKey != null)
            {
                using (var ms = new MemoryStream())
                {
                    // The hash covers the unformatted document, and at this point Signature is
                    // still empty. Any change to the element tree after this step and before the
                    // final Save would invalidate the signature.
                    siConfig.Save(ms, SaveOptions.DisableFormatting);
                    var hash = Encryptor.Compute256Hash(ms.ToArray());
                    // Only the signature bytes change here; the rest of the document is identical
                    // to what was hashed.
                    signature.Value = Convert.ToBase64String(Encryptor.SignWithRsa(hash, privateRsaSignKey.Value));
                }
            }
            // The saved output uses default formatting. Deserialize loads it without keeping
            // whitespace and re-saves it unformatted, so the bytes it verifies match those hashed
            // above.
            siConfig.Save(stream);
        }

        /// <summary>
        /// Returns the named children of an element. If the element has no children at all, the
        /// result is empty and no error is raised. If it has children but none with that name, it
        /// throws. For example, a Groups element containing only a Foo element is rejected, while
        /// an empty Groups element yields no groups.
        /// </summary>
        [DebuggerStepThrough]
        private static IEnumerable<XElement> GetElements(XElement element, string name)
        {
            // get named child elements
            var subElements = element.Elements(name);
            if (!subElements.Any() && element.Elements().Any())
            {
                throw new XmlException($"'{name}' elements expected.");
            }
            return subElements;
        }

        /// <summary>
        /// Returns the first child with the given name and throws XmlException when there is none.
        /// Callers therefore never receive null from it.
        /// </summary>
        [DebuggerStepThrough]
        private static XElement GetElement(XElement element, string name)
        {
            // get named child element
            var subElement = element.Element(name);
            if (subElement == null)
            {
                throw new XmlException($"'{name}' element expected.");
            }
            return subElement;
        }

        /// <summary>
        /// With throwIfNotExist false, a missing attribute is returned as null, and the caller
        /// decides what to use instead.
        /// </summary>
        [DebuggerStepThrough]
        private static XAttribute GetAttribute(XElement element, string name, bool throwIfNotExist)
        {
            var attribute = element.Attribute(name);
            if (attribute == null && throwIfNotExist)
            {
                throw new XmlException($"The '{name}' attribute expected.");
            }
            return attribute;
        }

        /// <summary>
        /// A null defaultValue makes the attribute required. Otherwise the default is used only
        /// when the attribute is absent; a present but unparsable value still fails. Every failure,
        /// including the missing-attribute XmlException from GetAttribute, is wrapped in a new
        /// XmlException naming the attribute and the expected type. The UInt16, Int32, DateTime and
        /// array readers below follow the same pattern.
        /// </summary>
        [DebuggerStepThrough]
        private static bool GetAttributeValueAsBoolean(XElement element, string name, bool? defaultValue)
        {
            try
            {
                if (defaultValue != null)
                {
                    var attribute = GetAttribute(element, name, false);
                    return attribute != null ? bool.Parse(attribute.Value) : defaultValue.Value;
                }
                return bool.Parse(GetAttribute(element, name, true).Value);
            }
            catch (Exception ex)
            {
                throw new XmlException($"The '{name}' attribute with value of Boolean type expected.", ex);
            }
        }

        /// <summary>
        /// ushort.Parse also fails on negative numbers and on values above 65535, and any such
        /// failure is reported as an XmlException.
        /// </summary>
        [DebuggerStepThrough]
        private static ushort GetAttributeValueAsUInt16(XElement element, string name, ushort? defaultValue)
        {
            try
            {
                if (defaultValue != null)
                {
                    var attribute = GetAttribute(element, name, false);
                    return attribute != null ? ushort.Parse(attribute.Value) : defaultValue.Value;
                }
                return ushort.Parse(GetAttribute(element, name, true).Value);
            }
            catch (Exception ex)
            {
                throw new XmlException($"The '{name}' attribute with value of UInt16 type expected.", ex);
            }
        }

        [DebuggerStepThrough]
        private static int GetAttributeValueAsInt32(XElement element, string name, int? defaultValue)
        {
            try
            {
                if (defaultValue != null)
                {
                    var attribute = GetAttribute(element, name, false);
                    return attribute != null ? int.Parse(attribute.Value) : defaultValue.Value;
                }
                return int.Parse(GetAttribute(element, name, true).Value);
            }
            catch (Exception ex)
            {
                throw new XmlException($"The '{name}' attribute with value of Int32 type expected.", ex);
            }
        }

        /// <summary>
        /// DateTime.Parse reads the text using the current culture's parsing rules.
        /// </summary>
        [DebuggerStepThrough]
        private static DateTime GetAttributeValueAsDateTime(XElement element, string name, DateTime? defaultValue)
        {
            try
            {
                if (defaultValue != null)
                {
                    var attribute = GetAttribute(element, name, false);
                    return attribute != null ? DateTime.Parse(attribute.Value) : defaultValue.Value;
                }
                return DateTime.Parse(GetAttribute(element, name, true).Value);
            }
            catch (Exception ex)
            {
                throw new XmlException($"The '{name}' attribute with value of DateTime type expected.", ex);
            }
        }

        /// <summary>
        /// Splits on commas and drops empty entries, so "3,,7" gives [3, 7] and an empty attribute
        /// gives an empty array. A non-numeric entry makes the whole attribute fail. The result is
        /// materialized with ToArray, so parse errors surface inside this try block and not later
        /// during enumeration.
        /// </summary>
        [DebuggerStepThrough]
        private static IEnumerable<int> GetAttributeValueAsInt32Array(XElement element, string name, IEnumerable<int> defaultValue)
        {
            try
            {
                if (defaultValue != null)
                {
                    var attribute = GetAttribute(element, name, false);
                    return attribute != null ? attribute.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray() : defaultValue;
                }
                return GetAttribute(element, name, true).Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            }
            catch (Exception ex)
            {
                throw new XmlException($"The '{name}' attribute with values of Int32 type expected.", ex);
            }
        }

        /// <summary>
        /// Reads an SIConfig document and rebuilds an AreaConfig2. The root name is checked first.
        /// The signature is verified before anything is decrypted or parsed. The aesKey given must
        /// match what Serialize received: a key for plaintext areas, or no key for encrypted ones,
        /// both fail.
        /// </summary>
        public static AreaConfig2 Deserialize(Stream stream, byte[] aesKey, RSAParameters? publicRsaSignKey)
        {
            var config = XElement.Load(stream);
            if (config.Name != "SIConfig")
            {
                throw new XmlException("The 'SIConfig' element expected.");
            }

            // check signature?
            if (publicRsaSignKey != null)
            {
                // When a key is given, an absent Signature attribute and an empty one are both
                // rejected before any hashing is done.
                var signature = GetAttribute(config, "Signature", true).Value;
                if (string.IsNullOrEmpty(signature))
                {
                    throw new XmlException("Signature is empty.");
                }

                var decodedSignature = Convert.FromBase64String(signature);
                // The attribute is blanked to recreate the exact document that Serialize hashed.
                // This changes the loaded tree, but Signature is not read again afterwards.
                config.Attribute("Signature").Value = string.Empty;
                using (var ms = new MemoryStream())
                {
                    config.Save(ms, SaveOptions.DisableFormatting);
                    // Re-saving without formatting reproduces the compact form that was hashed
                    // when signing.
                    if (!Encryptor.VerifyRsaSignature(Encryptor.Compute256Hash(ms.ToArray()), decodedSignature, publicRsaSignKey.Value))
                    {
                        throw new CryptographicException("Invalid signature.");
                    }
                }
            }

            var areaConfig = new AreaConfig2();

            areaConfig.ExportId = GetAttributeValueAsInt32(config, "ExportId", null);
            areaConfig.ExportTime = GetAttributeValueAsDateTime(config, "ExportTime", null);
            areaConfig.ExpiryTime = GetAttributeValueAsDateTime(config, "ExpiryTime", null);
            areaConfig.LastChangedTime = GetAttributeValueAsDateTime(config, "LastChangedTime", null);
            areaConfig.Operator = GetAttribute(config, "Operator", true).Value;
            areaConfig.Description = GetAttribute(config, "Description", true).Value;
            areaConfig.SignatureCreator = GetAttribute(config, "SignatureCreator", true).Value;

            // Areas is read as an element here, whether it holds child elements or Base64
            // ciphertext.
            var areas = GetElement(config, "Areas");

            // decrypt the Areas element, if operator requested
            if (aesKey != null)
            {
                try
                {
                    // Decodes the Base64 text, decrypts it, and parses the result as the
                    // replacement Areas element. Bad Base64, a wrong key, invalid XML or a wrong
                    // root name all end in the same XmlException below.
                    areas = XElement.Parse(Encoding.UTF8.GetString(Encryptor.DecryptWithAes(Convert.FromBase64String(areas.Value), aesKey)));
                    if (areas.Name != "Areas")
                    {
                        throw new XmlException("The 'Areas' element expected.");
                    }
                }
                catch (Exception ex)
                {
                    throw new XmlException("Cannot decrypt 'Areas' element content, make sure that content is encrypted.", ex);
                }
            }
            else if (!string.IsNullOrWhiteSpace(areas.Value))
            {
                // Non-blank text inside Areas means ciphertext, because plaintext areas keep all
                // their data in attributes.
                throw new XmlException("The content of 'Areas' element is encrypted, please specify 'aesKey' parameter for decryption.");
            }

            foreach (var areaElement in GetElements(areas, "Area"))
            {
                var area = new AreaItem2();

                area.AreaId = GetAttributeValueAsInt32(areaElement, "AreaId", null);
                area.Name = GetAttribute(areaElement, "Name", true).Value;

                var dlsConfig = GetElement(areaElement, "DLSConfig");
                if (dlsConfig != null)
                {
                    area.TimeZone = GetAttribute(dlsConfig, "TimeZone", true).Value;
                    // UseDLS and IsCustomDLS fall back to false when absent. The bias, week, day
                    // and month attributes are all required.
                    area.UseDls = GetAttributeValueAsBoolean(dlsConfig, "UseDLS", false);
                    area.IsCustomDls = GetAttributeValueAsBoolean(dlsConfig, "IsCustomDLS", false);
                    area.StandardBias = GetAttributeValueAsInt32(dlsConfig, "StandardBias", null);
                    area.StandardWeek = GetAttributeValueAsUInt16(dlsConfig, "StandardWeek", null);
                    area.StandardDayOfWeek = GetAttributeValueAsUInt16(dlsConfig, "StandardDayOfWeek", null);
                    area.StandardMonth = GetAttributeValueAsUInt16(dlsConfig, "StandardMonth", null);
                    area.DaylightBias = GetAttributeValueAsInt32(dlsConfig, "DaylightBias", null);
                    area.DaylightWeek = GetAttributeValueAsUInt16(dlsConfig, "DaylightWeek", null);
                    area.DaylightDayOfWeek = GetAttributeValueAsUInt16(dlsConfig, "DaylightDayOfWeek", null);
                    area.DaylightMonth = GetAttributeValueAsUInt16(dlsConfig, "DaylightMonth", null);
                }

                // A Groups element must exist in every area, but it may be empty.
                foreach (var groupElement in GetElements(GetElement(areaElement, "Groups"), "Group"))
                {
                    var group = new GroupItem2();

                    group.GroupId = GetAttributeValueAsInt32(groupElement, "GroupId", null);
                    group.Name = GetAttribute(groupElement, "Name", true).Value;

                    area.Groups.Add(group);
                }

                foreach (var lockElement in GetElements(GetElement(areaElement, "Locks"), "Lock"))
                {
                    // Config is required for each lock, even though every attribute inside it has
                    // a default.
                    var lockConfig = GetElement(lockElement, "Config");
                    var lockItem = new LockItem2();

                    lockItem.DoorCode = GetAttribute(lockElement, "DoorCode", true).Value.Trim();
                    lockItem.LockId = GetAttributeValueAsInt32(lockElement, "LockId", null);
                    lockItem.Name = GetAttribute(lockElement, "Name", true).Value;

                    // The default values here are used only when an attribute is missing, for
                    // example in files written before that setting existed. These defaults do not
                    // affect how Serialize writes values.
                    lockItem.Config.CouplingTime = GetAttributeValueAsInt32(lockConfig, "CouplingTime", 5);
                    lockItem.Config.CouplingTimeLong = GetAttributeValueAsInt32(lockConfig, "CouplingTimeLong", 10);
                    lockItem.Config.OfficeModeEnabled = GetAttributeValueAsBoolean(lockConfig, "OfficeModeEnabled", false);
                    lockItem.Config.OfficeModeThreshold = GetAttributeValueAsInt32(lockConfig, "OfficeModeThreshold", 2);
                    lockItem.Config.OfficeModeThresholdRelease = GetAttributeValueAsInt32(lockConfig, "OfficeModeThresholdRelease", 2);
                    lockItem.Config.LogLevel = GetAttributeValueAsInt32(lockConfig, "LogLevel", 0);
                    lockItem.Config.RecordAccessesEnabled = GetAttributeValueAsBoolean(lockConfig, "RecordAccessesEnabled", false);
                    lockItem.Config.ToggleDoorStateTimeThreshold = GetAttributeValueAsInt32(lockConfig, "ToggleDoorStateTimeThreshold", 5);
                    lockItem.Config.EscapeAndReturnEnabled = GetAttributeValueAsBoolean(lockConfig, "EscapeAndReturnEnabled", false);
                    lockItem.Config.EscapeAndReturnSignalling = GetAttributeValueAsBoolean(lockConfig, "EscapeAndReturnSignalling", true);
                    lockItem.Config.BeepingEnabled = GetAttributeValueAsBoolean(lockConfig, "BeepingEnabled", true);
                    lockItem.Config.BatteryWarningEnabled = GetAttributeValueAsBoolean(lockConfig, "BatteryWarningEnabled", true);
                    lockItem.Config.AccessAtAccessListFullEnabled = GetAttributeValueAsBoolean(lockConfig, "AccessAtAccessListFullEnabled", true);
                    lockItem.Config.EscapeAndReturnTimeout = GetAttributeValueAsInt32(lockConfig, "EscapeAndReturnTimeout", 120);

                    var groupProfile = GetElement(lockElement, "GroupProfile");
                    // A missing Groups attribute gives an empty array, matching how Serialize
                    // omits the attribute for an empty group list.
                    lockItem.GroupProfile.Groups.AddRange(GetAttributeValueAsInt32Array(groupProfile, "Groups", Array.Empty<int>()));

                    foreach (var taskElement in GetElements(GetElement(lockElement, "Tasks"), "Task"))
                    {
                        var task = new LockTaskItem2();

                        task.Action = GetAttributeValueAsInt32(taskElement, "Action", null);
                        // When ExecutionTime is missing, DateTime.MinValue is used instead of
                        // failing.
                        task.ExecutionTime = GetAttributeValueAsDateTime(taskElement, "ExecutionTime", DateTime.MinValue);
                        task.Result = GetAttributeValueAsInt32(taskElement, "Result", null);

                        lockItem.Tasks.Add(task);
                    }

                    foreach (var deviceElement in GetElements(GetElement(lockElement, "DeviceData"), "DeviceItem"))
                    {
                        var deviceItem = new LockDeviceItem2();

                        deviceItem.Phi = GetAttributeValueAsInt32(deviceElement, "PHI", null);
                        deviceItem.SlaveAddress = GetAttributeValueAsInt32(deviceElement, "SlaveAddress", null);
                        deviceItem.Equipment = GetAttribute(deviceElement, "Equipment", true).Value;
                        // The default of a nullable bool is null, which makes the first four state
                        // attributes required. A missing IsProgammedState fails, while a missing
                        // IsPermanentOpenState reads as false.
                        deviceItem.State |= GetAttributeValueAsBoolean(deviceElement, "IsProgammedState", default) != false ? (int)LockDeviceItemState2.Progammed : 0;
                        deviceItem.State |= GetAttributeValueAsBoolean(deviceElement, "IsErrorState", default) ? (int)LockDeviceItemState2.Error : 0;
                        deviceItem.State |= GetAttributeValueAsBoolean(deviceElement, "IsBatteryWarningState", default) ? (int)LockDeviceItemState2.BatteryWarning : 0;
                        deviceItem.State |= GetAttributeValueAsBoolean(deviceElement, "IsDeactivatedState", default) ? (int)LockDeviceItemState2.Deactivated : 0;
                        deviceItem.State |= GetAttributeValueAsBoolean(deviceElement, "IsPermanentOpenState", false) ? (int)LockDeviceItemState2.PermanentOpen : 0; // default false to be able to read old config
                        deviceItem.Version = GetAttribute(deviceElement, "Version", true).Value;
                        deviceItem.VersionCR = GetAttribute(deviceElement, "VersionCR", true).Value;

                        lockItem.DeviceData.Add(deviceItem);
                    }

                    foreach (var accessElement in GetElements(GetElement(lockElement, "AccessList"), "AccessItem"))
                    {
                        var accessItem = new LockAccessListItem2();

                        accessItem.UtcPcTime = GetAttributeValueAsDateTime(accessElement, "UtcPCTime", null);
                        accessItem.UtcLockTime = GetAttributeValueAsDateTime(accessElement, "UtcLockTime", null);
                        accessItem.UtcAccessTime = GetAttributeValueAsDateTime(accessElement, "UtcAccessTime", null);
                        accessItem.CardId = GetAttribute(accessElement, "CardId", true).Value;

                        var reason = GetAttribute(accessElement, "Reason", false); // != null to be compatible with older config versions
                        if (reason != null)
                        {
                            accessItem.Reason = reason.Value;
                        }

                        lockItem.AccessList.Add(accessItem);
                    }

                    // BlackList is reset to null first, so a lock without a BlackList element ends
                    // up with null and not an empty list. This mirrors Serialize, which writes the
                    // element only for a non-null list.
                    lockItem.BlackList = null;
                    var blackList = lockElement.Element("BlackList");
                    if (blackList != null)
                    {
                        var items = new List<BlackListItem2>();

                        foreach (var itemElement in GetElements(blackList, "BlackListItem"))
                        {
                            var item = new BlackListItem2();

                            item.CardId = Utilities.ConvertFromHexString(GetAttribute(itemElement, "CardId", true).Value);
                            // A missing ExpiryWeeks is read as 0.
                            item.ExpiryWeeks = GetAttributeValueAsInt32(itemElement, "ExpiryWeeks", 0);

                            items.Add(item);
                        }

                        lockItem.BlackList = items;
                    }

                    area.Locks.Add(lockItem);
                }

                areaConfig.Areas.Add(area);
            }

            // The SIProjectFile element and its Content attribute are required. The other project
            // fields are read only when Content is not empty. With empty content, FileName,
            // Version and LastChangeTime stay at whatever the new AreaConfig2 holds.
            var projectFile = GetElement(config, "SIProjectFile");
            var content = GetAttribute(projectFile, "Content", true).Value;
            if (!string.IsNullOrEmpty(content))
            {
                areaConfig.Project.FileName = GetAttribute(projectFile, "FileName", true).Value;
                areaConfig.Project.Version = GetAttributeValueAsInt32(projectFile, "Version", null);
                areaConfig.Project.LastChangeTime = GetAttributeValueAsDateTime(projectFile, "LastChangeTime", null);
                areaConfig.Project.Content = Convert.FromBase64String(content);
            }

            return areaConfig;
        }
    }
}
