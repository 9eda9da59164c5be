/*
 * Integration tests for AdapterSecurity against the shared test database. Each test instance
 * reseeds the user, role-membership, station-map and excluded-role tables, then builds an adapter.
 * Every UpdateSecurity raise is recorded, so tests can assert which logins were reported and in
 * what order. Reads are checked both through the adapter that wrote the data and through newly
 * built adapters, so assertions also cover what a fresh instance reads back from the database. The
 * seed must run before the adapter is created, and the handler must be attached before any test
 * calls SetUsers or RemoveUsers.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Modes.BusinessLogic;
using Modes.Common;
using Xunit;

namespace Modes.Tests
{
    /// <summary>
    /// Пользователи и роли: чтение карточек, проверки администратора и управления станцией, запись и удаление
    /// пользователей с событием об изменении прав
    /// </summary>
    [Collection("db")]
    public class SecurityTests
    {
        /// <summary>
        /// RESTART IDENTITY resets the id sequences, so the three users get ids 1, 2 and 3 in
        /// insert order; the tests expect 2 for the second user and 4 for a newly created one. The
        /// CASE has no ELSE, so every role except 'admin' gets NULL functions. The last insert ties
        /// the second user's station 20 to role admin_53500.
        /// </summary>
        private const string Seed = @"
TRUNCATE aspnet_users, aspnet_usersinroles, aspnet_usersinmap, aspnet_usersexcluderoles RESTART IDENTITY;
UPDATE aspnet_roles SET functions = CASE rolename WHEN 'admin' THEN '{users,roles}'::text[] END;
INSERT INTO aspnet_users (userid, loweredusername, name, email, islocaluser) VALUES
    ('00000000-0000-0000-0000-000000000011', 'ivanov', 'Иванов', 'ivanov@modes.ru', true),
    ('00000000-0000-0000-0000-000000000012', 'petrov', 'Петров', NULL, false),
    ('00000000-0000-0000-0000-000000000013', 'sidorov', 'Сидоров', NULL, false);
INSERT INTO aspnet_usersinroles SELECT u.userid, r.roleid FROM aspnet_users u, aspnet_roles r WHERE (u.loweredusername, r.rolename)
    IN (('ivanov', 'admin'), ('ivanov', 'view_53500'), ('petrov', 'admin_53500'), ('petrov', 'view_53500'), ('sidorov', 'adminsys'));
INSERT INTO aspnet_usersinmap VALUES ('petrov', 10), ('petrov', 20);
INSERT INTO aspnet_usersexcluderoles VALUES ('petrov', 20, 'admin_53500');";

        /// <summary>
        /// The field initializer runs before the constructor body, so TestDatabase's own seed runs
        /// first, and the Seed above then truncates and replaces its user rows.
        /// </summary>
        private readonly TestDatabase _db = new TestDatabase();
        private readonly AdapterSecurity _security;
        /// <summary>
        /// Each element is the login array passed to one UpdateSecurity raise, so the list keeps
        /// both the count and the order of raises.
        /// </summary>
        private readonly List<string[]> _updates = new List<string[]>();

        public SecurityTests()
        {
            _db.Db.ExecuteNonQuery(_db.Db.GetSqlStringCommand(Seed));
            _security = NewAdapter();
            _security.UpdateSecurity += names => _updates.Add(names);
        }

        /// <summary>
        /// Each call gives a new instance whose reads must come from the database, not from
        /// anything the shared adapter holds. The catalog is the Database key parsed out of the
        /// same connection string.
        /// </summary>
        private AdapterSecurity NewAdapter()
        {
            string catalog = (string)new DbConnectionStringBuilder { ConnectionString = _db.Db.ConnectionString }["Database"];
            return new AdapterSecurity(_db.Db.ConnectionString, _db.Db, catalog, "Modes.Tests", 30);
        }

        private long Count(string sql)
        {
            // PostgreSQL count(*) returns bigint, hence the cast to long; the helper only suits
            // single-value queries.
            return (long)_db.Db.ExecuteScalar(_db.Db.GetSqlStringCommand(sql));
        }

        [Fact]
        public void UsersAreReadByLoginAndIdWithRolesStationsAndExcludedRoles()
        {
            // The login is matched regardless of case: "Petrov" finds the stored lowercase login.
            // Roles come back sorted by name, stations from the station map, and ExcludeRoles
            // keyed by station.
            CardUser petrov = _security.GetUserByLogin("Petrov");
            Assert.Equal("petrov", petrov.UserLogin);
            Assert.Equal(2, petrov.UserId);
            Assert.Equal(new[] { "admin_53500", "view_53500" }, petrov.Roles);
            Assert.Equal(new[] { 10, 20 }, petrov.ControlledStations);
            Assert.Equal(new[] { "admin_53500" }, petrov.ExcludeRoles[20]);
            Assert.Null(_security.GetUserByLogin("nobody"));

            CardUser ivanov = _security.GetUserByLogin("ivanov");
            Assert.Equal("ivanov@modes.ru", ivanov.Email);
            Assert.True(ivanov.IsLocalUser);
            // A user with no station-map or excluded-role rows gets null rather than empty
            // collections.
            Assert.Null(ivanov.ControlledStations);
            Assert.Null(ivanov.ExcludeRoles);

            // GetUsersByLogin keeps input positions and puts null for an unknown login.
            // GetUsersById on the next check instead drops the unknown id 99.
            CardUser[] byLogin = _security.GetUsersByLogin(new[] { "sidorov", "nobody" });
            Assert.Equal("sidorov", byLogin[0].UserLogin);
            Assert.Null(byLogin[1]);
            Assert.Equal(new[] { "petrov" }, _security.GetUsersById(new[] { 2, 99 }).Select(n => n.UserLogin));

            // адаптер только над строкой соединения читает станции и исключённые роли из той же базы
            string catalog = (string)new DbConnectionStringBuilder { ConnectionString = _db.Db.ConnectionString }["Database"];
            // This constructor takes no Database object, yet still reads stations and excluded
            // roles from the database named by the catalog.
            AdapterSecurity byConnection = new AdapterSecurity(_db.Db.ConnectionString, catalog, "Modes.Tests", 30);
            Assert.Equal(new[] { 10, 20 }, byConnection.GetUserByLogin("petrov").ControlledStations);
            Assert.Equal(new[] { "admin_53500" }, byConnection.GetUserByLogin("petrov").ExcludeRoles[20]);
        }

        [Fact]
        public void AllUsersAndRoles()
        {
            // Users come back ordered by login. Roles are ordered by name, so roles[0] is 'admin'
            // with the seeded functions, and roles[1] with NULL functions reads back as an empty
            // array.
            Assert.Equal(new[] { "ivanov", "petrov", "sidorov" }, _security.GetAllUsers().Select(n => n.UserLogin));
            CardRole[] roles = _security.GetAllRoles();
            Assert.Equal(new[] { "admin", "admin_53500", "adminsys", "bpconfig", "editou_53500", "editrsv_53500", "editvsvgo_53500", "networkuser",
                "plancontrolps", "planppd", "plantdm", "setprogram", "view_53500" }, roles.Select(n => n.Name));
            Assert.Equal(new[] { "users", "roles" }, roles[0].Functions);
            Assert.Empty(roles[1].Functions);
        }

        [Fact]
        public void AdminIsRoleAdminOrAdminsysAndStationControlIsByStationMap()
        {
            // Only holding 'admin' or 'adminsys' counts as admin; the second user's admin_53500
            // does not. An unknown login gives false rather than an error.
            Assert.True(_security.IsUserAdmin("ivanov"));
            Assert.True(_security.IsUserAdmin("sidorov"));
            Assert.False(_security.IsUserAdmin("petrov"));
            Assert.False(_security.IsUserAdmin("nobody"));

            // Station control depends only on station-map rows for the login. The first user has
            // roles but no map rows, so station 10 is false for them.
            Assert.True(_security.IsUserControllStation("petrov", 20));
            Assert.False(_security.IsUserControllStation("petrov", 30));
            Assert.False(_security.IsUserControllStation("ivanov", 10));
        }

        [Fact]
        public void SetUsersCreatesAndChangesUsersAndRaisesUpdate()
        {
            CardUser smirnov = new CardUser("smirnov", 0, "Смирнов", "Дежурный", "smirnov@modes.ru", "123", null, "pw", false);
            smirnov.Roles = new[] { "view_53500" };
            smirnov.ControlledStations = new[] { 10 };
            CardUser petrov = _security.GetUserByLogin("petrov");
            petrov.Roles = new[] { "admin", "admin_53500" };
            petrov.ControlledStations = new[] { 10 };
            petrov.ExcludeRoles = new Dictionary<int, List<string>> { { 10, new List<string> { "admin_53500" } } };
            _security.SetUsers(new[] { smirnov, petrov });

            // One raise per user, in array order, each carrying a single login.
            Assert.Equal(new[] { new[] { "smirnov" }, new[] { "petrov" } }, _updates);
            Assert.True(_security.IsUserControllStation("smirnov", 10));
            // Given stations replace the stored ones, so station 20 is gone. Given excluded roles
            // replace the stored ones too: the count of 1 means the seeded station-20 row was
            // deleted.
            Assert.False(_security.IsUserControllStation("petrov", 20));
            Assert.True(_security.IsUserAdmin("petrov"));
            Assert.Equal(1, Count("SELECT count(*) FROM aspnet_usersexcluderoles"));

            Assert.Equal(new[] { "admin_53500" }, NewAdapter().GetUserByLogin("petrov").ExcludeRoles[10]);
            CardUser stored = NewAdapter().GetUserByLogin("smirnov");
            // The read goes through a new adapter, so it shows what was persisted.
            Assert.Equal(4, stored.UserId);
            Assert.Equal(new object[] { "Смирнов", "Дежурный", "smirnov@modes.ru", "123", null, "pw", false },
                new object[] { stored.Name, stored.Description, stored.Email, stored.Phone, stored.Comment, stored.Password, stored.IsLocalUser });
            Assert.Equal(new[] { "view_53500" }, stored.Roles);
            Assert.Equal(new[] { 10 }, stored.ControlledStations);
        }

        [Fact]
        public void SetUsersKeepsStoredStationsOrExcludedRolesThatAreNotGiven()
        {
            CardUser petrov = _security.GetUserByLogin("petrov");
            // A null station list leaves the stored stations (10, 20) untouched, while a non-null
            // ExcludeRoles replaces the stored map. The second half checks the opposite pairing:
            // given stations replace, and null excluded roles keep the stored map.
            petrov.ControlledStations = null;
            petrov.ExcludeRoles = new Dictionary<int, List<string>> { { 10, new List<string> { "admin_53500" } } };
            _security.SetUsers(new[] { petrov });
            Assert.Equal(new[] { 10, 20 }, NewAdapter().GetUserByLogin("petrov").ControlledStations);
            Assert.Equal(new[] { 10 }, NewAdapter().GetUserByLogin("petrov").ExcludeRoles.Keys);

            petrov.ControlledStations = new[] { 30 };
            petrov.ExcludeRoles = null;
            _security.SetUsers(new[] { petrov });
            Assert.Equal(new[] { 30 }, NewAdapter().GetUserByLogin("petrov").ControlledStations);
            Assert.Equal(new[] { 10 }, NewAdapter().GetUserByLogin("petrov").ExcludeRoles.Keys);
        }

        [Fact]
        public void RemoveUsersDropsUserRolesAndStationsAndRaisesUpdate()
        {
            _security.RemoveUsers(new[] { "petrov" });

            // Removing a user raises UpdateSecurity once with that login.
            Assert.Equal(new[] { new[] { "petrov" } }, _updates);
            Assert.Null(_security.GetUserByLogin("petrov"));
            Assert.False(_security.IsUserControllStation("petrov", 10));
            // The removed user owned every station-map and excluded-role row, so both tables end
            // up empty. The role-membership table drops from 5 to 3 rows, because that user held
            // two roles.
            Assert.Equal(0, Count("SELECT count(*) FROM aspnet_usersinmap") + Count("SELECT count(*) FROM aspnet_usersexcluderoles"));
            Assert.Equal(3, Count("SELECT count(*) FROM aspnet_usersinroles"));
            Assert.Equal(2, _security.GetAllUsers().Length);
        }
    }
}
