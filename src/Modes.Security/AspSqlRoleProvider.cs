/*
 * Reads and writes users and their role memberships in the aspnet_users, aspnet_roles and
 * aspnet_usersinroles tables through an Enterprise Library SqlDatabase. Reads go through
 * ReadUsers: it loads the user rows chosen by a command, then attaches roles in one pass over the
 * membership join, using roles from ReadRoles keyed by role id. SetUser and RemoveUser each run
 * one batched command keyed by lower(@login), then raise OnAccessUpdate with that login. Every
 * command is made by CreateCommand so the configured timeout applies.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;

namespace Modes.Security
{
    /// <summary>
    /// Хранилище пользователей и ролей над таблицами ASP.NET Membership/Roles (aspnet_Users, aspnet_Roles, aspnet_UsersInRoles).
    /// Логин хранится в нижнем регистре (LoweredUserName). Об изменении и удалении пользователя сообщает событие OnAccessUpdate
    /// </summary>
    public class AspSqlRoleProvider
    {
        /// <summary>
        /// Handlers receive a list, but RaiseAccessUpdate sends a list with exactly one login.
        /// </summary>
        public delegate void AccessUpdate(List<AccessChange> changes);

        /// <summary>
        /// Изменение прав: логин пользователя
        /// </summary>
        public class AccessChange
        {
            public string Name { get; set; }
        }

        private const string SelectUsers = "SELECT userid, id, loweredusername, name, description, email, phone, comment, password, islocaluser FROM aspnet_users";

        private const string SelectRoles = "SELECT roleid, rolename, description, functions FROM aspnet_roles ORDER BY rolename";

        private const string UserIdByLogin = "(SELECT userid FROM aspnet_users WHERE loweredusername = lower(@login))";

        private readonly Database db;
        private readonly int commandTimeout;

        public event AccessUpdate OnAccessUpdate;

        /// <param name="dataSource">Строка соединения с сервером базы данных</param>
        /// <param name="catalog">База данных на сервере</param>
        /// <param name="applicationName">Имя приложения в соединении</param>
        /// <param name="commandTimeout">Время ожидания команды, с</param>
        public AspSqlRoleProvider(string dataSource, string catalog, string applicationName, int commandTimeout)
        {
            // dataSource is parsed as a full connection string. The Database and Application Name
            // keys are then set on top of it, replacing any values it already had.
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = dataSource;
            builder["Database"] = catalog;
            builder["Application Name"] = applicationName;
            db = new SqlDatabase(builder.ConnectionString);
            this.commandTimeout = commandTimeout;
        }

        /// <summary>
        /// Все роли по имени
        /// </summary>
        public IEnumerable<RoleInfo> Roles
        {
            // Each access queries the database again and returns a new list.
            get { return ReadRoles().Values.ToList(); }
        }

        /// <summary>
        /// Все пользователи с их ролями
        /// </summary>
        public IEnumerable<UserInfo> Users
        {
            // Runs the query on every get and returns users ordered by their numeric id.
            get { return ReadUsers(CreateCommand(SelectUsers + " ORDER BY id")); }
        }

        /// <summary>
        /// Пользователь по логину (без учёта регистра) или null
        /// </summary>
        public UserInfo GetUserByLogin(string login)
        {
            DbCommand cmd = CreateCommand(SelectUsers + " WHERE loweredusername = lower(@login)");
            db.AddInParameter(cmd, "@login", DbType.String, login);
            // FirstOrDefault yields null when no row matches. Matching ignores case because the
            // stored column is lowered and lower() is applied to the argument.
            return ReadUsers(cmd).FirstOrDefault();
        }

        /// <summary>
        /// Пользователь по числовому идентификатору или null
        /// </summary>
        public UserInfo GetUserById(int id)
        {
            DbCommand cmd = CreateCommand(SelectUsers + " WHERE id = @id");
            db.AddInParameter(cmd, "@id", DbType.Int32, id);
            return ReadUsers(cmd).FirstOrDefault();
        }

        /// <summary>
        /// Создаёт пользователя, если его нет, и записывает поля: Email, Phone, Name, Description, Comment, Password, IsLocalUser -
        /// одноимённые столбцы aspnet_Users, Roles - имена ролей (string[], null - без ролей)
        /// </summary>
        public void SetUser(string login, string[] fields, object[] values)
        {
            DbCommand cmd = CreateCommand(null);
            db.AddInParameter(cmd, "@login", DbType.String, login);
            // The NOT EXISTS guard creates the row only when no user has this lowered login, so
            // repeated calls do not duplicate it. A new row gets only userid and loweredusername;
            // the appended UPDATEs fill the rest in the same command.
            StringBuilder sql = new StringBuilder("INSERT INTO aspnet_users (userid, loweredusername) SELECT gen_random_uuid(), lower(@login)"
                + " WHERE NOT EXISTS (SELECT 1 FROM aspnet_users WHERE loweredusername = lower(@login));");
            for (int i = 0; i < fields.Length; i++)
            {
                // "Roles" is compared case-sensitively. Any other name is written into the SQL as
                // a column name.
                if (fields[i] == "Roles")
                {
                    // Existing memberships are deleted first, so the given list replaces them
                    // rather than adding to them. A null value, or one that is not string[],
                    // leaves the user with no roles.
                    sql.Append(" DELETE FROM aspnet_usersinroles WHERE userid = " + UserIdByLogin + ";");
                    string[] roles = values[i] as string[] ?? new string[0];
                    for (int r = 0; r < roles.Length; r++)
                    {
                        // Each role gets its own parameter. For example, {"A", "B"} adds @role0
                        // and @role1 and two INSERTs. A name missing from aspnet_roles inserts
                        // nothing.
                        sql.AppendFormat(" INSERT INTO aspnet_usersinroles (userid, roleid) SELECT {0}, roleid FROM aspnet_roles WHERE rolename = @role{1};",
                            UserIdByLogin, r);
                        db.AddInParameter(cmd, "@role" + r, DbType.String, roles[r]);
                    }
                }
                else
                {
                    // The suffix i keeps values apart. For fields {"Email", "IsLocalUser"} the
                    // command gets @value0 as String and @value1 as Boolean. Any non-bool value,
                    // null included, is sent as String.
                    sql.AppendFormat(" UPDATE aspnet_users SET {0} = @value{1} WHERE loweredusername = lower(@login);", fields[i].ToLowerInvariant(), i);
                    db.AddInParameter(cmd, "@value" + i, values[i] is bool ? DbType.Boolean : DbType.String, values[i]);
                }
            }
            cmd.CommandText = sql.ToString();
            db.ExecuteNonQuery(cmd);
            // Raised only after the command returns. If ExecuteNonQuery throws, no event is sent.
            RaiseAccessUpdate(login);
        }

        /// <summary>
        /// Удаляет пользователя и его членство в ролях
        /// </summary>
        public void RemoveUser(string login)
        {
            // Memberships are deleted before the user row because the subquery needs that row to
            // find the userid. For an unknown login nothing is deleted, but the event is still
            // raised.
            DbCommand cmd = CreateCommand("DELETE FROM aspnet_usersinroles WHERE userid IN " + UserIdByLogin + ";"
                + " DELETE FROM aspnet_users WHERE loweredusername = lower(@login);");
            db.AddInParameter(cmd, "@login", DbType.String, login);
            db.ExecuteNonQuery(cmd);
            RaiseAccessUpdate(login);
        }

        private void RaiseAccessUpdate(string login)
        {
            // The local copy keeps a handler removed between the null check and the call from
            // causing a null invocation.
            AccessUpdate handler = OnAccessUpdate;
            if (handler != null)
                handler(new List<AccessChange> { new AccessChange { Name = login } });
        }

        private DbCommand CreateCommand(string query)
        {
            DbCommand cmd = db.GetSqlStringCommand(query);
            if (commandTimeout > 0)
                cmd.CommandTimeout = commandTimeout;
            return cmd;
        }

        private Dictionary<Guid, RoleInfo> ReadRoles()
        {
            Dictionary<Guid, RoleInfo> roles = new Dictionary<Guid, RoleInfo>();
            using (IDataReader reader = db.ExecuteReader(CreateCommand(SelectRoles)))
            {
                while (reader.Read())
                {
                    // Keyed by the guid roleid; Add throws if the same id appears twice. A NULL
                    // description becomes null, and NULL functions become an empty array;
                    // otherwise the value is cast to string[].
                    roles.Add(reader.GetGuid(0), new RoleInfo
                    {
                        Name = reader.GetString(1),
                        Description = reader.IsDBNull(2) ? null : reader.GetString(2),
                        Functions = reader.IsDBNull(3) ? new string[0] : (string[])reader.GetValue(3)
                    });
                }
            }
            return roles;
        }

        /// <summary>
        /// Пользователи, выбранные командой (столбцы SelectUsers), с ролями по имени
        /// </summary>
        private List<UserInfo> ReadUsers(DbCommand cmd)
        {
            List<UserInfo> result = new List<UserInfo>();
            // users maps the guid userid to each UserInfo so roles can be attached, while result
            // keeps the reader's row order.
            Dictionary<Guid, UserInfo> users = new Dictionary<Guid, UserInfo>();
            using (IDataReader reader = db.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    UserInfo ui = new UserInfo
                    {
                        UserId = reader.GetInt32(1),
                        UserLogin = reader.GetString(2),
                        Name = reader.IsDBNull(3) ? null : reader.GetString(3),
                        Description = reader.IsDBNull(4) ? null : reader.GetString(4),
                        Email = reader.IsDBNull(5) ? null : reader.GetString(5),
                        Phone = reader.IsDBNull(6) ? null : reader.GetString(6),
                        Comment = reader.IsDBNull(7) ? null : reader.GetString(7),
                        Password = reader.IsDBNull(8) ? null : reader.GetString(8),
                        IsLocalUser = reader.GetBoolean(9),
                        Roles = new List<RoleInfo>()
                    };
                    // Column 0, the guid userid, is only the lookup key. Column 1, the numeric id,
                    // becomes UserId.
                    users.Add(reader.GetGuid(0), ui);
                    result.Add(ui);
                }
            }
            // With no users, the role and membership queries are skipped.
            if (users.Count == 0)
                return result;

            Dictionary<Guid, RoleInfo> roles = ReadRoles();
            // Reads every membership, not only those of the selected users. GetUserById, for
            // example, loads one user but scans all rows. ORDER BY rolename leaves each user's
            // Roles sorted by name.
            using (IDataReader reader = db.ExecuteReader(CreateCommand("SELECT ur.userid, ur.roleid FROM aspnet_usersinroles ur"
                + " JOIN aspnet_roles r ON r.roleid = ur.roleid ORDER BY r.rolename")))
            {
                while (reader.Read())
                {
                    UserInfo ui;
                    RoleInfo role;
                    // Rows for users outside this read, or for unknown roles, are skipped. Users
                    // share the RoleInfo instances from this single ReadRoles call.
                    if (users.TryGetValue(reader.GetGuid(0), out ui) && roles.TryGetValue(reader.GetGuid(1), out role))
                        ui.Roles.Add(role);
                }
            }
            return result;
        }
    }
}
