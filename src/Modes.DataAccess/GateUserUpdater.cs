/*
 * Carries certificate data. GateUserUpdater pairs a connection Id with users' certificates.
 * SertificatePM holds a certificate's subject, serial and description, built either from a
 * certificates row, where a DBNull description becomes null, or from subject and serial alone,
 * leaving description null.
 */
using System.Collections.Generic;
using Modes.DataAccess.DataSets;

namespace Modes.DataAccess
{
    /// <summary>
    /// Новые сертификаты пользователей подключения Id (MODES_GateWayConnect.id)
    /// </summary>
    public class GateUserUpdater
    {
        public int Id { get; set; }
        public IEnumerable<User_Task_Certificates> UsersSertificate { get; set; }
    }

    /// <summary>
    /// Описание сертификата: субъект, серийный номер, описание
    /// </summary>
    public class SertificatePM
    {
        public SertificatePM(GateWayDataSet.MODES_CertificatesRow row)
        {
            Subject = row.name;
            Serial = row.serial;
            description = row.IsdescriptionNull() ? null : row.description;
        }

        public SertificatePM(string subject, string serial)
        {
            Subject = subject;
            Serial = serial;
        }

        public string Subject { get; private set; }
        public string Serial { get; private set; }
        public string description { get; set; }
    }
}
