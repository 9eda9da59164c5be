/*
 * Read-only record of one news item received through gateway IdGate: identifiers, created,
 * modified and published times, caption, body, author and a read flag. Every value comes from the
 * constructor and the private setters keep it fixed, so a different read state needs a new
 * instance.
 */
using System;

namespace Modes.Common
{
    /// <summary>
    /// Новость СО, полученная со шлюза idGate: заголовок, текст, автор, даты создания, изменения и публикации
    /// </summary>
    public class News
    {
        /// <summary>
        /// Arguments are stored as given, without checks; null strings stay null.
        /// </summary>
        public News(int id, Guid uid, DateTime created, DateTime modified, DateTime published, string caption, string body,
            string author, int idGate, bool isRead)
        {
            Id = id;
            Uid = uid;
            Created = created;
            Modified = modified;
            Published = published;
            Caption = caption;
            Body = body;
            Author = author;
            IdGate = idGate;
            IsRead = isRead;
        }

        public int Id { get; private set; }
        public Guid Uid { get; private set; }
        public DateTime Created { get; private set; }
        public DateTime Modified { get; private set; }
        public DateTime Published { get; private set; }
        public string Caption { get; private set; }
        public string Body { get; private set; }
        public string Author { get; private set; }
        public int IdGate { get; private set; }
        public bool IsRead { get; private set; }
    }
}
