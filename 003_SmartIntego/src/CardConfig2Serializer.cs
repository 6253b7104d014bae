/*
 * Converts a CardCfg2 to and from an XML document whose CardConfig root has Type 1 and holds a
 * CardParams element with one CardParam child per parameter. The inner XML can optionally be
 * AES-encrypted. Serialize builds the tree; given a key, it then replaces the root's children with
 * Base64 ciphertext of their compact text and keeps the root's attributes. Deserialize loads the
 * root, decrypts and reparses it when a key is given, then reads values through the private Get
 * helpers, which turn each missing or malformed node into an XmlException naming it. Serialize and
 * Deserialize must be given the same key, or both null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace SmartIntego
{
    /// <summary>Provides automatic serialization and deserialization operations for CardCfg2 class.</summary>
    internal static class CardConfig2Serializer
    {
        /// <summary>Serializes the specified CardCfg2 instance.</summary>
        /// <param name="stream">The output stream.</param>
        /// <param name="source">The source CardCfg2 instance.</param>
        /// <param name="aesKey">A 32 byte AES encryption key (or null).</param>
        public static void Serialize(Stream stream, CardCfg2 source, byte[] aesKey)
        {
            // Deserialize requires all three attributes and parses Id and Type back with
            // Int32.Parse.
            var paramsElement = new XElement("CardParams",
                new XAttribute("Id", source.Id),
                new XAttribute("Name", source.Name), 
                new XAttribute("Type", source.Type)
            );

            foreach (var item in source.Params)
            {
                paramsElement.Add(new XElement("CardParam",
                    new XAttribute("Name", item.Name),
                    new XAttribute("Value", item.Value)
                ));
            }

            // The fixed Type of 1 marks the CardCfg2 format; CardConfigSerializer writes 0 here,
            // and Deserialize rejects any other integer value.
            var cardConfigElement = new XElement("CardConfig",
                new XAttribute("Type", "1"), 
                paramsElement
            );

            if (aesKey != null)
            {
                // The whole root, attributes included, is encrypted, so decryption yields a
                // complete CardConfig element. Setting Value then replaces the children with the
                // Base64 text but leaves the root's Type attribute in plain view.
                string content = cardConfigElement.ToString(SaveOptions.DisableFormatting);
                byte[] encryptedContent = Encryptor.EncryptWithAes(Encoding.UTF8.GetBytes(content), aesKey);
                cardConfigElement.Value = Convert.ToBase64String(encryptedContent);
            }

            cardConfigElement.Save(stream);
        }

        /// <summary>
        /// DebuggerStepThrough makes the debugger step over these small helpers, so stepping
        /// through Deserialize stays in its own body.
        /// </summary>
        [DebuggerStepThrough]
        private static IEnumerable<XElement> GetElements(XElement element, string name)
        {
            var elements = element.Elements(name);
            // Returns an empty sequence without error when the parent has no child elements at
            // all, but throws when it has children and none carry the expected name. An empty
            // CardParams yields zero parameters, while a CardParams holding only a differently
            // named element fails.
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
        private static int GetAttributeValueAsInt32(XElement element, string name)
        {
            try
            {
                var attribute = GetAttribute(element, name);
                // A missing attribute, non-numeric text and out-of-range text such as "2147483648"
                // all end up in this catch. They are rewrapped with one message, and the original
                // is kept as the inner exception.
                return Int32.Parse(attribute.Value);
            }
            catch (Exception exception)
            {
                throw new XmlException("The '" + name + "' attribute with value of Int32 type expected.", exception);
            }
        }

        /// <summary>Deserializes the specified CardCfg2 instance.</summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="aesKey">A 32 bytes AES decryption key (or null).</param>
        /// <returns>The resulting CardCfg2 instance.</returns>
        public static CardCfg2 Deserialize(Stream stream, byte[] aesKey)
        {
            var cardConfigElement = XElement.Load(stream);

            // Checked before decryption as well as after, because the encrypted form keeps the
            // same root name.
            if (cardConfigElement.Name != "CardConfig")
            {
                throw new XmlException("The 'CardConfig' element expected.");
            }

            if (aesKey != null)
            {
                try
                {
                    // Value is the concatenated text of the root; for encrypted content this is
                    // the Base64 string written by Serialize.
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
                    // Every failure inside the try is reported with this single message, including
                    // a wrong key, bad Base64, or an inner root with the wrong name.
                    throw new XmlException("Cannot decrypt 'CardConfig' element content, make sure that content is encrypted.", exception);
                }
            }
            else if (!string.IsNullOrWhiteSpace(cardConfigElement.Value))
            {
                // Unencrypted content keeps all data in attributes, so its root text is empty or
                // whitespace; non-blank text means ciphertext that needs a key.
                throw new XmlException("The content of 'CardConfig' element is encrypted, please specify 'aesKey' parameter for decryption.");
            }

            var typeAttribute = cardConfigElement.Attribute("Type");
            int typeValue;
            // Unlike the Type 0 format, this attribute is optional here. It is enforced only when
            // present and an integer, so a missing, empty or non-numeric Type is accepted.
            if (typeAttribute != null && !string.IsNullOrEmpty(typeAttribute.Value) && Int32.TryParse(typeAttribute.Value, out typeValue))
            {
                if (typeValue != 1)
                {
                    throw new XmlException("The value of 'Type' attribute in 'CardConfig' element must be '1'.");
                }
            }
            
            // CardParams is required, and so are its Id, Name and Type attributes; Id and Type
            // must parse as Int32.
            var cardParamsElement = GetElement(cardConfigElement, "CardParams");
            var cardCfg2 = new CardCfg2
            {
                Id = GetAttributeValueAsInt32(cardParamsElement, "Id"),
                Name = GetAttribute(cardParamsElement, "Name").Value,
                Type = GetAttributeValueAsInt32(cardParamsElement, "Type")
            };

            // Parameters are added in document order, and entries with the same Name are kept as
            // separate items.
            foreach (var cardParamItem in GetElements(cardParamsElement, "CardParam"))
            {
                var cardCfgParam = new CardCfgParam
                {
                    Name = GetAttribute(cardParamItem, "Name").Value,
                    Value = GetAttribute(cardParamItem, "Value").Value
                };
                cardCfg2.Params.Add(cardCfgParam);
            }

            return cardCfg2;
        }
    }
}
