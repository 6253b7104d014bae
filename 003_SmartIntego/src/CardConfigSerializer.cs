/*
 * Converts a CardCfg to and from an XML document whose CardConfig root has Type 0. The root holds
 * a CardSetups element, carrying the card's id, name, UID index, return timeout and a
 * custom-portion flag, followed by CardParams. Setups are written either as the regular setup list
 * or, for a unique-ID card with a short UID setup, as one synthetic CardSetup built from that
 * setup. The IsCustomPortion attribute records which was written, and Deserialize uses it to route
 * CardSetup elements back to ShortUidSetup or Setups. With a non-null key the root's children are
 * replaced by Base64 AES ciphertext, and Deserialize needs the same key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using SmartIntego.Properties;

namespace SmartIntego
{
    /// <summary>Provides automatic serialization and deserialization operations for CardCfg class.</summary>
    internal static class CardConfigSerializer
    {
        /// <summary>Serializes the specified CardCfg instance.</summary>
        /// <param name="stream">The output stream.</param>
        /// <param name="source">The source CardCfg instance.</param>
        /// <param name="aesKey">A 32 byte AES encryption key (or null).</param>
        public static void Serialize(Stream stream, CardCfg source, byte[] aesKey)
        {
            // The short portion is used only when the card is unique-ID and a short setup exists;
            // a unique-ID card without one falls back to writing its regular Setups.
            bool customPortion = source.IsUniqueId && source.ShortUidSetup != null;
            // UidIdx is stored under the attribute name Type. Deserialize reads it back into
            // UidIdx and derives IsUniqueId as Type > 0, so IsUniqueId itself is not written.
            var setupsElement = new XElement("CardSetups", 
                new XAttribute("Id", source.Id), 
                new XAttribute("Name", source.Name), 
                new XAttribute("Type", source.UidIdx), 
                new XAttribute("ReturnTimeout", source.ReturnTimeout), 
                new XAttribute("IsCustomPortion", customPortion)
            );

            // This condition holds exactly when customPortion is true.
            if (source.IsUniqueId && customPortion)
            {
                //For Unique ID Card use short portion setup instead regular setups.
                setupsElement.Add(new XElement("CardSetup",
                    new XAttribute("Id", "0"), //Id can be '0' always because Short portion is only one.
                    new XAttribute("Name", String.Format(Resources.CardCfgSetupItemName, 0)),  
                    new XAttribute("OffsetLocal", source.ShortUidSetup.OffsetLocal),
                    new XAttribute("LengthLocal", source.ShortUidSetup.LengthLocal),
                    new XAttribute("OffsetRemote", source.ShortUidSetup.OffsetRemote),
                    new XAttribute("LengthRemote", source.ShortUidSetup.LengthRemote)
                ));
            }
            else
            {
                // Each regular setup keeps its own Id and Name, unlike the short portion, whose Id
                // and Name are fixed.
                foreach (var item in source.Setups)
                {
                    setupsElement.Add(new XElement("CardSetup",
                        new XAttribute("Id", item.Id),
                        new XAttribute("Name", item.Name),
                        new XAttribute("OffsetLocal", item.OffsetLocal),
                        new XAttribute("LengthLocal", item.LengthLocal),
                        new XAttribute("OffsetRemote", item.OffsetRemote),
                        new XAttribute("LengthRemote", item.LengthRemote)
                    ));
                }
            }

            var paramsElement = new XElement("CardParams");

            // Parameters are sorted by the part of the name from the first underscore on,
            // underscore included, or by the whole name when it has none. The prefix before the
            // underscore therefore does not affect order: "B_Alpha" (key "_Alpha") is written
            // before "A_Beta" (key "_Beta"). OrderBy is stable, so names with equal keys keep
            // their source order. A null Name throws here.
            var orderedParams =  source.Params.OrderBy(x => x.Name.IndexOf("_") < 0 ? x.Name : x.Name.Substring(x.Name.IndexOf("_")));
            foreach (var item in orderedParams)
            {
                paramsElement.Add(new XElement("CardParam",
                    new XAttribute("Name", item.Name),
                    new XAttribute("Value", item.Value)
                ));
            }

            // Type 0 identifies this format, and Deserialize requires it.
            var cardConfigElement = new XElement("CardConfig",
                new XAttribute("Type", "0"), 
                setupsElement, 
                paramsElement
            );

            if (aesKey != null)
            {
                // The complete root is encrypted, attributes included; assigning Value then swaps
                // the children for Base64 text while the root's attributes stay in place.
                string content = cardConfigElement.ToString(SaveOptions.DisableFormatting);
                byte[] encryptedContent = Encryptor.EncryptWithAes(Encoding.UTF8.GetBytes(content), aesKey);
                cardConfigElement.Value = Convert.ToBase64String(encryptedContent);
            }

            cardConfigElement.Save(stream);
        }

        [DebuggerStepThrough]
        private static IEnumerable<XElement> GetElements(XElement element, string name)
        {
            // An empty parent gives an empty sequence; a parent whose children all have other
            // names throws.
            var elements = element.Elements(name);
            if (elements.Any() == false && element.Elements().Any())
            {
                throw new XmlException("'" + name + "' elements expected.");
            }
            return elements;
        }

        [DebuggerStepThrough]
        private static XElement GetElement(XElement element, string name)
        {
            var resultElement = element.Element(name);
            if (resultElement == null)
            {
                throw new XmlException("'" + name + "' element expected.");
            }
            return resultElement;
        }

        [DebuggerStepThrough]
        private static XAttribute GetAttribute(XElement element, string name)
        {
            var resultAttribute = element.Attribute(name);
            if (resultAttribute == null)
            {
                throw new XmlException("The '" + name + "' attribute expected.");
            }
            return resultAttribute;
        }

        [DebuggerStepThrough]
        private static bool GetAttributeValueAsBoolean(XElement element, string name)
        {
            try
            {
                var attribute = GetAttribute(element, name);
                // bool.Parse accepts "true" or "false" in any letter case with surrounding
                // whitespace, which covers the lowercase text XAttribute writes for a bool. Any
                // other text, or a missing attribute, is rethrown as one XmlException with the
                // cause inside.
                return bool.Parse(attribute.Value);
            }
            catch (Exception exception)
            {
                throw new XmlException("The '" + name + "' attribute with value of Boolean type expected.", exception);
            }
        }

        [DebuggerStepThrough]
        private static int GetAttributeValueAsInt32(XElement element, string name)
        {
            try
            {
                var attribute = GetAttribute(element, name);
                // A missing attribute, non-numeric text and values outside the Int32 range are all
                // rewrapped by the catch below.
                return Int32.Parse(attribute.Value);
            }
            catch (Exception exception)
            {
                throw new XmlException("The '" + name + "' attribute with value of Int32 type expected.", exception);
            }
        }

        /// <summary>Deserializes the specified CardCfg instance.</summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="aesKey">A 32 bytes AES decryption key (or null).</param>
        /// <returns>The resulting CardCfg instance.</returns>
        public static CardCfg Deserialize(Stream stream, byte[] aesKey)
        {
            var cardConfigElement = XElement.Load(stream);

            // Checked before and after decryption, since the encrypted document keeps the same
            // root name.
            if (cardConfigElement.Name != "CardConfig")
            {
                throw new XmlException("The 'CardConfig' element expected.");
            }

            if (aesKey != null)
            {
                try
                {
                    // The root text is the Base64 ciphertext produced by Serialize.
                    var encryptedContent = Convert.FromBase64String(cardConfigElement.Value);
                    var decryptedContent = Encryptor.DecryptWithAes(encryptedContent, aesKey);
                    cardConfigElement = XElement.Parse(Encoding.UTF8.GetString(decryptedContent));
                    if (cardConfigElement.Name != "CardConfig")
                    {
                        throw new XmlException("The 'CardConfig' element expected.");
                    }
                }
                catch (Exception exception)
                {
                    // Every failure inside the try, including a wrong key or a wrong inner root
                    // name, is reported with this one message.
                    throw new XmlException("Cannot decrypt 'CardConfig' element content, make sure that content is encrypted.", exception);
                }
            }
            else if (!string.IsNullOrWhiteSpace(cardConfigElement.Value))
            {
                // Plain content stores everything in attributes, so non-blank root text can only
                // be ciphertext.
                throw new XmlException("The content of 'CardConfig' element is encrypted, please specify 'aesKey' parameter for decryption.");
            }

            // Unlike the CardCfg2 format, Type is mandatory here. A missing or non-integer Type
            // throws, and any integer other than 0 is rejected, so a Type 1 document is refused.
            if (GetAttributeValueAsInt32(cardConfigElement, "Type") != 0)
            {
                throw new XmlException("The value of 'Type' attribute in 'CardConfig' element must be '0'.");
            }

            var setupsElement = GetElement(cardConfigElement, "CardSetups");
            // IsUniqueId is derived from the stored index rather than read: Type 0 or below gives
            // false, and any positive Type gives true.
            var cardCfg = new CardCfg
            {
                Id = GetAttributeValueAsInt32(setupsElement, "Id"),
                Name = GetAttribute(setupsElement, "Name").Value,
                UidIdx = GetAttributeValueAsInt32(setupsElement, "Type"),
                IsUniqueId = GetAttributeValueAsInt32(setupsElement, "Type") > 0,
                ReturnTimeout = GetAttributeValueAsInt32(setupsElement, "ReturnTimeout")
            };

            // Read once for the whole setup list. The attribute is required, so a document without
            // IsCustomPortion fails.
            var isCustomPortion = GetAttributeValueAsBoolean(setupsElement, "IsCustomPortion");
            
            // An empty CardSetups gives no setups; children with other names cause an exception.
            foreach (var cardSetupItem in GetElements(setupsElement, "CardSetup"))
            {
                var cardCfgSetup = new CardCfgSetup
                {
                    Id = GetAttributeValueAsInt32(cardSetupItem, "Id"),
                    Name = GetAttribute(cardSetupItem, "Name").Value,
                    OffsetLocal = GetAttributeValueAsInt32(cardSetupItem, "OffsetLocal"),
                    LengthLocal = GetAttributeValueAsInt32(cardSetupItem, "LengthLocal"),
                    OffsetRemote = GetAttributeValueAsInt32(cardSetupItem, "OffsetRemote"),
                    LengthRemote = GetAttributeValueAsInt32(cardSetupItem, "LengthRemote")
                };
                
                //Check for custom UID portion flag and set portion as Short Uid if it's true
                if (isCustomPortion) 
                {
                    // With the flag set, each CardSetup overwrites ShortUidSetup, so the last one
                    // wins and nothing is added to Setups. Serialize writes exactly one in this
                    // case.
                    cardCfg.ShortUidSetup = cardCfgSetup;
                }
                else
                {
                    // Regular setups are added in document order.
                    cardCfg.Setups.Add(cardCfgSetup);
                }
            }

            // CardParams is required even when it holds no parameters.
            var cardParamsElement = GetElement(cardConfigElement, "CardParams");
            foreach (var cardParamItem in GetElements(cardParamsElement, "CardParam"))
            {
                var cardCfgParam = new CardCfgParam
                {
                    Name = GetAttribute(cardParamItem, "Name").Value,
                    Value = GetAttribute(cardParamItem, "Value").Value
                };
                // Params end up in file order, which is the underscore-suffix order Serialize
                // wrote, not necessarily the order of the saved object.
                cardCfg.Params.Add(cardCfgParam);
            }

            return cardCfg;
        }
    }
}
