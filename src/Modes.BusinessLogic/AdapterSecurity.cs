/*
 * Serves user and role records from an AspSqlRoleProvider as Common.CardUser and Common.CardRole
 * arrays. Each user is enriched from two per-login caches loaded from the aspnet_UsersInMap and
 * aspnet_UsersExcludeRoles tables. FillAdditionalData rebuilds both caches at construction and
 * after every write to those tables, and all public readers and writers work under the same locker
 * object. SetUsers compares each incoming user's station and exclude-role sets with the caches,
 * rewrites that login's table rows in one transaction only when they differ, reloads the caches,
 * then passes the remaining fields to the provider. Access-change notifications from the provider
 * reach UpdateSecurity subscribers as an array of names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;
using Modes.Api;
using Modes.Security;

namespace Modes.BusinessLogic
{
    public class AdapterSecurity : IApiSecurity
    {
        /// <summary>
        /// Source of user and role data; both constructors subscribe OnUpdateSecurity to its
        /// OnAccessUpdate.
        /// </summary>
        private AspSqlRoleProvider m_Provider;
        /// <summary>
        /// Serializes access to the provider and both caches. C# locks are re-entrant, so the
        /// nested lock inside SetUsers does not block the thread that already holds it.
        /// </summary>
        private object locker = new object();
		
        /// <summary>
        /// Backing delegate for UpdateSecurity, changed only through the CompareExchange loops in
        /// its accessors.
        /// </summary>
        private SecurityUpdate updateSecurity;
        /// <summary>
        /// Private, so every instance goes through a constructor that creates the provider and
        /// fills the caches.
        /// </summary>
        private AdapterSecurity()
        { }
		
        public AdapterSecurity(string dataSource, string catalog,
                        string applicationName, int commandTimeout)
        {
            m_Provider = new AspSqlRoleProvider(dataSource, catalog, applicationName, commandTimeout);
            m_Provider.OnAccessUpdate += new AspSqlRoleProvider.AccessUpdate(OnUpdateSecurity);
            usersInMap = new Dictionary<string, List<int>>();
            usersExcludeRoles = new Dictionary<string, Dictionary<int, List<string>>>();
            // dataSource is parsed as a full connection string and its Database key is replaced by
            // catalog, e.g. "Data Source=srv;Database=a" with catalog "b" connects to database b.
            db = new SqlDatabase(new DbConnectionStringBuilder { ConnectionString = dataSource, ["Database"] = catalog }.ConnectionString);
            // Must run after db and both dictionaries are assigned, because it clears and refills
            // those dictionaries through db.
            FillAdditionalData();
        }
		
        /// <summary>
        /// Returns null when the provider has no such login. Roles stays unset when the user has no
        /// roles. Cache lookups use ui.UserLogin as the provider returns it, with the dictionary's
        /// default case-sensitive comparer.
        /// </summary>
        public Common.CardUser GetUserByLogin(string userLogin)
        {       
            lock (locker)
            {                          
               UserInfo ui = m_Provider.GetUserByLogin(userLogin);
               if (ui == null) return null;
					   
				var cUser = new Common.CardUser(ui.UserLogin, ui.UserId, ui.Name, ui.Description, ui.Email, ui.Phone, ui.Comment, ui.Password, ui.IsLocalUser);
				
				
				if (ui.Roles != null && ui.Roles.Count>0 )
				{
					cUser.Roles = new string[ui.Roles.Count];
					for (int i=0; i < ui.Roles.Count; i++)
					    cUser.Roles[i] = ui.Roles[i].Name;
				}
				
				if (usersInMap.ContainsKey(ui.UserLogin))
					cUser.ControlledStations = usersInMap[ui.UserLogin].ToArray();

				// The cached dictionary instance itself is handed out here, while stations are
				// copied into a new array by ToArray.
				if (usersExcludeRoles.ContainsKey(ui.UserLogin))
					cUser.ExcludeRoles = usersExcludeRoles[ui.UserLogin];
						
				return (cUser);				
			}
        }
		
        /// <summary>
        /// True only when some role name exactly equals the lowercased enum name "admin" or
        /// "adminsys"; the comparison is case-sensitive, so a role named "Admin" does not match.
        /// </summary>
        public bool IsUserAdmin(string userLogin)
        {       
            lock (locker)
            {                          
               UserInfo ui = m_Provider.GetUserByLogin(userLogin);
               if (ui == null || ui.Roles == null)
                   return false;
                foreach (RoleInfo role in ui.Roles)
                    if (AuthRoles.admin.ToString().ToLower().Equals(role.Name) ||
                        AuthRoles.adminsys.ToString().ToLower().Equals(role.Name))
                        return true;
               return false;
            }
        }
        /// <summary>
        /// Reads only the station cache, never the provider, so a login with no aspnet_UsersInMap
        /// rows always yields false.
        /// </summary>
        public bool IsUserControllStation(string userLogin, int StationInner)
        {       
            lock (locker)
            {                          
                List<int> controlledStation = null;
               return usersInMap.TryGetValue(userLogin, out controlledStation) && controlledStation != null & controlledStation.Contains(StationInner);
            }
        }
		
        /// <summary>
        /// Produces one name per change at the same index; a null change leaves a null slot, so the
        /// array length always equals changes.Count.
        /// </summary>
        private void OnUpdateSecurity(List<AspSqlRoleProvider.AccessChange> changes)
        {
            string[] names = new string[changes.Count];
            for (int i = 0; i < changes.Count; i++)
            {
                if (changes[i] != null)
                    names[i] = changes[i].Name;
            }
            // Copying the field to a local means a concurrent unsubscribe cannot set it to null
            // between the check and the call.
            SecurityUpdate handler = updateSecurity;
            if (handler != null)
                handler(names);
        }
		
		
		
	 /// <summary>
	 /// Lock-free accessors: each reads the current delegate, builds the combined or reduced one,
	 /// and CompareExchange publishes it only if the field still holds what was read; otherwise the
	 /// loop retries with the newer value it got back.
	 /// </summary>
	 public event SecurityUpdate UpdateSecurity
	 {
	 	add { 
			SecurityUpdate prevHandler;     
			SecurityUpdate eh = updateSecurity;
			do
			{
				 prevHandler = eh;
				 SecurityUpdate newHandler = (SecurityUpdate) Delegate.Combine(prevHandler, value);
				 eh = System.Threading.Interlocked.CompareExchange<SecurityUpdate>(ref updateSecurity, newHandler, prevHandler);
			}
			while (eh != prevHandler);
		}
	 	remove { 
			SecurityUpdate prevHandler;     
			SecurityUpdate eh = updateSecurity;
			do
			{
				prevHandler = eh;
				SecurityUpdate newHandler = (SecurityUpdate) Delegate.Remove(prevHandler, value);
				eh = System.Threading.Interlocked.CompareExchange<SecurityUpdate>(ref updateSecurity, newHandler, prevHandler);
			}
			while (eh != prevHandler);
		}
	 }
		
        /// <summary>
        /// Returns null rather than an empty array when the provider has no roles; each role's
        /// Functions are copied into a new array.
        /// </summary>
        public Common.CardRole[] GetAllRoles()
        {       
            lock (locker)
            {                          
               RoleInfo[] roles = m_Provider.Roles.ToArray();
               if (roles == null || roles.Length == 0)
                   return (null);
			   Common.CardRole[] cRoles = new Common.CardRole[roles.Length];
			   for (int i = 0; i < roles.Length; i++)				   
			   	   cRoles[i] = new Common.CardRole(roles[i].Name, roles[i].Description, roles[i].Functions.ToArray());
			   
			   return (cRoles);
			}
        }
			
        /// <summary>
        /// Same mapping as GetUserByLogin applied to every provider user; returns null, not an
        /// empty array, when there are no users.
        /// </summary>
        public Common.CardUser[] GetAllUsers()
        {       
            lock (locker)
            {                          
               UserInfo[] users = m_Provider.Users.ToArray();
               if (users == null || users.Length == 0)
                   return (null);
			   Common.CardUser[] cUsers = new Common.CardUser[users.Length];
			   for (int i = 0; i < users.Length; i++)
			   {
				   UserInfo ui = users[i];
				   
				   cUsers[i] = new Common.CardUser(ui.UserLogin, ui.UserId, ui.Name, ui.Description, ui.Email, ui.Phone, ui.Comment, ui.Password, ui.IsLocalUser);
				   if (ui.Roles != null && ui.Roles.Count > 0)
				   {
				       cUsers[i].Roles = new string[ui.Roles.Count];
				       for (int k=0; k < ui.Roles.Count; k++)
					       cUsers[i].Roles[k] = ui.Roles[k].Name;
				   }
				   
				   if (usersInMap.ContainsKey(ui.UserLogin))
						cUsers[i].ControlledStations = usersInMap[ui.UserLogin].ToArray();
						
				   if (usersExcludeRoles.ContainsKey(ui.UserLogin))
						cUsers[i].ExcludeRoles = usersExcludeRoles[ui.UserLogin];

                   
			   }
			   
			   return (cUsers);
			}            
        }
			
        /// <summary>
        /// The result is parallel to logins, and a login the provider does not know leaves null at
        /// its index, e.g. ["a","missing"] gives [cardA, null].
        /// </summary>
        public Common.CardUser[] GetUsersByLogin(string[] logins)
        {   
            lock (locker)
            {
               Common.CardUser[] cUsers = new Common.CardUser[logins.Length];
			   for (int i = 0; i < logins.Length; i++)
			   {
				   UserInfo ui = m_Provider.GetUserByLogin(logins[i]);
				   if (ui != null)
				   {
					   cUsers[i] = new Common.CardUser(ui.UserLogin, ui.UserId, ui.Name, ui.Description, ui.Email, ui.Phone, ui.Comment, ui.Password, ui.IsLocalUser);
					   if (ui.Roles != null && ui.Roles.Count > 0)
					   {
					       cUsers[i].Roles = new string[ui.Roles.Count];
					       for (int k=0; k < ui.Roles.Count; k++)
						       cUsers[i].Roles[k] = ui.Roles[k].Name;
					   }
					   
					   if (usersInMap.ContainsKey(ui.UserLogin))
							cUsers[i].ControlledStations = usersInMap[ui.UserLogin].ToArray();
							
					   if (usersExcludeRoles.ContainsKey(ui.UserLogin))
							cUsers[i].ExcludeRoles = usersExcludeRoles[ui.UserLogin];

				   }
			   }
			    return (cUsers);
			}            
        }
			
        /// <summary>
        /// Unknown ids are skipped, so the result can be shorter than ids; order follows ids for
        /// the users that were found.
        /// </summary>
        public Common.CardUser[] GetUsersById(int[] ids)
        {            
            lock (locker)
            {
               List<Common.CardUser> lCUsers = new List<Common.CardUser>(ids.Length);
			   for (int i = 0; i < ids.Length; i++)
			   {
				   UserInfo ui = m_Provider.GetUserById(ids[i]);
				   if (ui != null)
				   {
					   Common.CardUser cUser = new Common.CardUser(ui.UserLogin, ui.UserId, ui.Name, ui.Description, ui.Email, ui.Phone, ui.Comment, ui.Password, ui.IsLocalUser);
					   if (ui.Roles != null && ui.Roles.Count > 0)
					   {
					       cUser.Roles = new string[ui.Roles.Count];
					       for (int k=0; k < ui.Roles.Count; k++)
						       cUser.Roles[k] = ui.Roles[k].Name;
					   }
					   
					   if (usersInMap.ContainsKey(ui.UserLogin))
							cUser.ControlledStations = usersInMap[ui.UserLogin].ToArray();
							
					   if (usersExcludeRoles.ContainsKey(ui.UserLogin))
							cUser.ExcludeRoles = usersExcludeRoles[ui.UserLogin];

					   lCUsers.Add(cUser);
				   }
			   }
			    return (lCUsers.ToArray());
			}            
        }
        
        public void SetUsers(Common.CardUser[] user)
        {
            lock (locker)
            {
               bool fillAddData = false;
               for(int i = 0; i < user.Length; i++)
               {
				   // The provider is updated under the lowercased login, while cache checks and
				   // table rows below use UserLogin as given.
				   string idUser = user[i].UserLogin.ToLower();
				   
				   // fields and values are matched by index, so they must stay in the same order
				   // and have the same length.
				   string[] fields = new string[]{"Email", "Phone", "Name", "Description", "Comment", "Roles", "Password", "IsLocalUser"};
				   object[] values = new object[]{user[i].Email, user[i].Phone, user[i].Name, user[i].Description, user[i].Comment, user[i].Roles, user[i].Password, user[i].IsLocalUser};


                   // Set when the incoming station or exclude-role set differs from the cache,
                   // which triggers the table rewrite below.
                   bool exchangeRoles = false;
                   lock (locker)
                   {
                        // A null ExcludeRoles means no change is requested for exclude roles, so
                        // no comparison is made.
                        if (user[i].ExcludeRoles != null)
                        {
                            // Because && binds tighter than ||, this flags a change when the
                            // incoming set is non-empty with no cache entry, or empty while a
                            // cache entry exists.
                            if (user[i].ExcludeRoles.Count > 0 && !usersExcludeRoles.ContainsKey(user[i].UserLogin) || user[i].ExcludeRoles.Count == 0 && usersExcludeRoles.ContainsKey(user[i].UserLogin))
                                exchangeRoles = true;
                            else
                            {
                                if (usersExcludeRoles.ContainsKey(user[i].UserLogin))
                                {
                                    // The first pass checks that every cached station and role
                                    // appears in the incoming set; the pass at 275 checks the
                                    // reverse. Example: cached {5:[r1]} and incoming {5:[r1,r2]}
                                    // pass the first check, then r2 is missing from the cache, so
                                    // exchangeRoles becomes true.
                                    foreach (KeyValuePair<int, List<string>> pair in usersExcludeRoles[user[i].UserLogin])
                                    {
                                        if (user[i].ExcludeRoles.ContainsKey(pair.Key))
                                        {
                                            foreach (string role in pair.Value)
                                                if (!user[i].ExcludeRoles[pair.Key].Contains(role))
                                                {
                                                    exchangeRoles = true;
                                                    // This break leaves only the role loop; the station
                                                    // loop keeps running, but exchangeRoles is already
                                                    // true and stays true.
                                                    break;
                                                }
                                        }
                                        else
                                        {
                                            exchangeRoles = true;
                                            break;
                                        }
                                    }
                                    if (!exchangeRoles)
                                    {
                                        foreach (KeyValuePair<int, List<string>> pair in user[i].ExcludeRoles)
                                        {
                                            if (usersExcludeRoles[user[i].UserLogin].ContainsKey(pair.Key))
                                            {
                                                foreach (string role in pair.Value)
                                                    if (!usersExcludeRoles[user[i].UserLogin][pair.Key].Contains(role))
                                                    {
                                                        exchangeRoles = true;
                                                        break;
                                                    }
                                            }
                                            else
                                            {
                                                exchangeRoles = true;
                                                break;
                                            }
                                        }
                                    }                                    
                                }
                            }
                           

                        }
                        // Stations are compared as sets, so order and repeats do not count: cached
                        // [1,2] and incoming [2,1] flag no change.
                        if (user[i].ControlledStations != null)
                        {
                            if (user[i].ControlledStations.Length > 0 && !usersInMap.ContainsKey(user[i].UserLogin) || user[i].ControlledStations.Length == 0 && usersInMap.ContainsKey(user[i].UserLogin))
                                exchangeRoles = true;
                            else
                            {
                                if (usersInMap.ContainsKey(user[i].UserLogin))
                                {
                                    foreach (int staNum in usersInMap[user[i].UserLogin])
                                    {
                                        if (!user[i].ControlledStations.ToList().Contains(staNum))
                                        {
                                            exchangeRoles = true;
                                            break;
                                        }
                                    }
                                    if (!exchangeRoles)
                                    {
                                        foreach (int staNum in user[i].ControlledStations)
                                        {
                                            if (!usersInMap[user[i].UserLogin].Contains(staNum))
                                            {
                                                exchangeRoles = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                   }

                   if (exchangeRoles)
                   {
                       // Both tables are emptied for the login and then fully rebuilt. When either
                       // incoming collection is null, its cached values are re-inserted so the
                       // delete does not lose them.
                       string query = "delete aspnet_UsersInMap where userLogin = @userLogin delete aspnet_UsersExcludeRoles where userLogin = @userLogin";
                       List<string> roleValues = new List<string>();
                       Dictionary<int, List<string>> storedRoles;
                       List<int> storedStations;
                       foreach (KeyValuePair<int, List<string>> pair in user[i].ExcludeRoles ?? (usersExcludeRoles.TryGetValue(user[i].UserLogin, out storedRoles) ? storedRoles : new Dictionary<int, List<string>>()))
                           foreach (string role in pair.Value)
                           {
                               // Role ids are sent as parameters @role0, @role1 and so on,
                               // numbered by roleValues.Count before each Add. Station numbers are
                               // ints and are formatted into the SQL text.
                               query = String.Format("{0} insert aspnet_UsersExcludeRoles (userLogin, idInnerStation, roleId) values (@userLogin, {1}, @role{2})", query, pair.Key, roleValues.Count);
                               roleValues.Add(role);
                           }
                       
                       foreach (int staNum in user[i].ControlledStations ?? (usersInMap.TryGetValue(user[i].UserLogin, out storedStations) ? storedStations.ToArray() : new int[0]))
                       {
                           query = String.Format("{0} insert aspnet_UsersInMap (userLogin, idInnerStation) values (@userLogin, {1})", query, staNum);
                       }

                       DbCommand dbCmd = db.GetSqlStringCommand(query);
                       db.AddInParameter(dbCmd, "@userLogin", DbType.String, user[i].UserLogin);
                       for (int r = 0; r < roleValues.Count; r++)
                           db.AddInParameter(dbCmd, "@role" + r, DbType.String, roleValues[r]);
                       using (DbConnection con = db.CreateConnection())
                       {
                           con.Open();
                           // One transaction makes the deletes and inserts apply together; on any
                           // failure it rolls back and rethrows, which ends the loop for the users
                           // that remain.
                           DbTransaction dbTrans = con.BeginTransaction();                            
                           try
                           {
                               db.ExecuteNonQuery(dbCmd, dbTrans);

                               dbTrans.Commit();
                           }
                           catch
                           {
                               dbTrans.Rollback();
                               throw;
                           }
                       }
                       
                   }

                   // Reloading after a write lets later iterations compare against the rows just
                   // stored.
                   if (fillAddData | exchangeRoles)
                       FillAdditionalData();

                   // Runs after the table rewrite, so a failed rewrite throws before the provider
                   // is updated for this user.
                   m_Provider.SetUser(idUser, fields, values);
               }
            }
        }
        
        /// <summary>
        /// For each id, the user is removed from the provider, its rows are deleted from both
        /// tables, and the caches are reloaded. No transaction spans these steps, so a failure
        /// partway through leaves earlier ids already removed.
        /// </summary>
        public void  RemoveUsers(string[] ids)
        {            
            lock (locker)
            {
               for(int i = 0; i < ids.Length; i++)
               {
				  m_Provider.RemoveUser(ids[i]);
                  DbCommand dbCmd = db.GetSqlStringCommand("delete aspnet_UsersInMap where userLogin = @userLogin delete aspnet_UsersExcludeRoles where userLogin = @userLogin");
                  db.AddInParameter(dbCmd, "@userLogin", DbType.String, ids[i]);
                  db.ExecuteNonQuery(dbCmd);
                  FillAdditionalData();
               }
            }
        }




        private Database db;
        
        /// <summary>
        /// Maps each login to its station numbers in row order; repeated rows produce repeated
        /// entries.
        /// </summary>
        private Dictionary<string, List<int>> usersInMap;

        /// <summary>
        /// Maps each login to its station numbers, and each station number to the role ids excluded
        /// there.
        /// </summary>
        private Dictionary<string, Dictionary<int, List<string>>> usersExcludeRoles;
        
        /// <summary>
        /// Uses the supplied Database for the cache tables instead of building one, while the
        /// provider is still created from dataSource and catalog.
        /// </summary>
        public AdapterSecurity(string dataSource, Database db, string catalog,
                        string applicationName, int commandTimeout)
        {
            m_Provider = new AspSqlRoleProvider(dataSource, catalog, applicationName, commandTimeout);
            m_Provider.OnAccessUpdate += new AspSqlRoleProvider.AccessUpdate(OnUpdateSecurity);
            usersInMap = new Dictionary<string, List<int>>();
            usersExcludeRoles = new Dictionary<string, Dictionary<int, List<string>>>();
            this.db = db;
            FillAdditionalData();
        }
		
        private void FillAdditionalData()
        {
            // Each cache is cleared before its query runs, so an exception while reading leaves
            // that cache partly filled.
            usersInMap.Clear();
            DbCommand dbEventsCmd = db.GetSqlStringCommand("select * from aspnet_UsersInMap");

            using (IDataReader reader = db.ExecuteReader(dbEventsCmd))
            {
                while (reader.Read())
                {
                    var login = reader["userLogin"].ToString();
                    if (!usersInMap.ContainsKey(login))
                        usersInMap.Add(login, new List<int>());
                    // Rows for the same login are grouped under one list, which is created on its
                    // first row.
                    usersInMap[login].Add(Convert.ToInt32(reader["idInnerStation"]));
                }
            }

            usersExcludeRoles.Clear();
            dbEventsCmd = db.GetSqlStringCommand("select * from aspnet_UsersExcludeRoles");

            using (IDataReader reader = db.ExecuteReader(dbEventsCmd))
            {
                while (reader.Read())
                {
                    var login = reader["userLogin"].ToString();
                    if (!usersExcludeRoles.ContainsKey(login))
                        usersExcludeRoles.Add(login, new Dictionary<int, List<string>>());
                    int staNum = Convert.ToInt32(reader["idInnerStation"]);
                    if (!usersExcludeRoles[login].ContainsKey(staNum))
                        usersExcludeRoles[login].Add(staNum, new List<string>());
                    // roleId is kept as a string, matching the string role ids that SetUsers
                    // compares and writes back.
                    usersExcludeRoles[login][staNum].Add(reader["roleId"].ToString());
                }
            }
        }
        

   }
}
