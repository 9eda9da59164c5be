using System;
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
            TC tc = cp.TCerts[0].GetCertificate(cp.CurrrentTask);
            if (tc.Data == null)
                throw new Exception(string.Format("Нет сертификата пользователя '{0}' для задачи {1} подключения {2}", cp.TCerts[0].User, cp.CurrrentTask, cp));
            X509Certificate2 cert = new X509Certificate2(tc.Data, string.Empty, X509KeyStorageFlags.Exportable);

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
    }
}
