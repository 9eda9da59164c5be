using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Modes.DataAccess;

namespace Modes
{
    /// <summary>
    /// Подпись сообщений шлюзу СО (XML-DSig, вложенная подпись документа) сертификатом пользователя для задачи сообщения
    /// </summary>
    public static class XMLSignature
    {
        /// <summary>
        /// Подписывает документ сертификатом подключения cp для задачи cp.CurrrentTask; возвращает тот же документ
        /// </summary>
        public static XmlDocument SignMessage(ref XmlDocument message, GateConnectionParam cp)
        {
            X509Certificate2 cert = Find(cp.TCerts[0].GetCertificate(cp.CurrrentTask));
            if (cert == null)
                throw new Exception(string.Format("Нет сертификата пользователя '{0}' для задачи {1} подключения {2}", cp.TCerts[0].User, cp.CurrrentTask, cp));

            SignedXml signed = new SignedXml(message) { SigningKey = cert.PrivateKey };
            Reference reference = new Reference(string.Empty);
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(reference);
            signed.KeyInfo = new KeyInfo();
            signed.KeyInfo.AddClause(new KeyInfoX509Data(cert));
            signed.ComputeSignature();
            message.DocumentElement.AppendChild(message.ImportNode(signed.GetXml(), true));
            return message;
        }

        /// <summary>
        /// Сертификат с закрытым ключом из хранилища My текущего пользователя: по серийному номеру, без номера - по субъекту
        /// </summary>
        private static X509Certificate2 Find(TC tc)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                X509Certificate2Collection found = string.IsNullOrEmpty(tc.Serial)
                    ? store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, tc.Subject ?? string.Empty, false)
                    : store.Certificates.Find(X509FindType.FindBySerialNumber, tc.Serial, false);
                return found.Cast<X509Certificate2>().FirstOrDefault(n => n.HasPrivateKey);
            }
            finally
            {
                store.Close();
            }
        }
    }
}
