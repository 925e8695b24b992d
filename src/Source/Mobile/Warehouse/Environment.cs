/*
 * Loads the warehouse environment from Environment.xml into static lists of users, warehouses,
 * groups and operations, plus the auth flag and the start, login and exit handlers. Load replaces
 * every list with a new one before parsing, so a reload never mixes old and new entries. The small
 * classes hold the parsed attributes. The list classes add lookups: users by exact id or
 * case-insensitive name, warehouses by exact id, and operations by case-insensitive name.
 * User.GetWarehouse resolves ids through the static Warehouses list, so it depends on Load having
 * run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Alnotor.Warehouse
{
    public static class Environment
    {
        public static bool AuthRequired { get; private set; }
        public static UserList Users { get; private set; } = new UserList();
        public static WarehouseList Warehouses { get; private set; } = new WarehouseList();
        public static List<Group> Groups { get; private set; } = new List<Group>();
        public static OperationList Operations { get; private set; } = new OperationList();
        public static Operation OnStartHandler { get; private set; }
        public static Operation OnLoginHandler { get; private set; }
        public static Operation OnExitHandler { get; private set; }

        public static void Load(string configurationPath)
        {
            // Everything is reset before XDocument.Load can throw. If the file fails to load, the
            // lists stay empty and the handlers stay null.
            Users = new UserList();
            Warehouses = new WarehouseList();
            Groups = new List<Group>();
            Operations = new OperationList();
            OnStartHandler = OnLoginHandler = OnExitHandler = null;
            AuthRequired = false;

            var root = XDocument.Load(Path.Combine(configurationPath, "Environment.xml")).Root;
            // A missing Password attribute becomes an empty string, which the login form treats as
            // no password. Other missing attributes stay null.
            Users.AddRange(root.Elements("User").Select(e => new User
            {
                Id = S(e, "Id"),
                Name = S(e, "Name"),
                Password = S(e, "Password") ?? "",
                Group = S(e, "Group"),
                WarehouseIds = e.Elements("Warehouse").Select(w => S(w, "Id")).ToList(),
            }));
            Warehouses.AddRange(root.Elements("Warehouse").Select(e => new Warehouse { Id = S(e, "Id"), Name = S(e, "Name") }));
            Groups.AddRange(root.Elements("Group").Select(e => new Group
            {
                Name = S(e, "Name"),
                OnStartHandlerName = S(e, "OnStartHandler"),
                DocumentTypes = e.Elements("DocumentType").Select(d => new DocumentType
                {
                    Name = S(d, "Name"),
                    Virtual = B(d, "Virtual"),
                    Demo = B(d, "Demo"),
                }).ToList(),
            }));
            Operations.AddRange(root.Elements("Operation").Select(e => new Operation
            {
                Name = S(e, "Name"),
                Actions = e.Elements("Action").Select(a => new Action
                {
                    Name = S(a, "Name"),
                    Interactive = B(a, "Interactive"),
                    Text = S(a, "Text"),
                }).ToList(),
            }));
            // The handlers are looked up only after all operations are parsed, and a name that
            // matches no operation gives null.
            AuthRequired = B(root, "AuthRequired");
            OnStartHandler = Operations.FindByName(S(root, "OnStartHandler"));
            OnLoginHandler = Operations.FindByName(S(root, "OnLoginHandler"));
            OnExitHandler = Operations.FindByName(S(root, "OnExitHandler"));
        }

        /// <summary>
        /// A missing attribute gives null through the explicit XAttribute conversion.
        /// </summary>
        static string S(XElement e, string name) => (string)e.Attribute(name);

        /// <summary>
        /// A missing attribute counts as false. A present one must be an XML boolean such as true
        /// or 1, or the conversion throws FormatException.
        /// </summary>
        static bool B(XElement e, string name) => (bool?)e.Attribute(name) ?? false;
    }

    public class User
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string Group { get; set; }
        public List<string> WarehouseIds { get; set; } = new List<string>();

        /// <summary>
        /// Throws ArgumentOutOfRangeException for an index outside WarehouseIds, and returns null
        /// when the id matches no loaded warehouse.
        /// </summary>
        public Warehouse GetWarehouse(int index) => Environment.Warehouses.FindById(WarehouseIds[index]);
    }

    public class Warehouse
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class Group
    {
        public string Name { get; set; }
        public string OnStartHandlerName { get; set; }
        public List<DocumentType> DocumentTypes { get; set; } = new List<DocumentType>();

        /// <summary>
        /// With hideDemo false every type is returned; with true, types marked Demo are left out. A
        /// new list is built on each call.
        /// </summary>
        public List<DocumentType> GetDocumentTypes(bool hideDemo) => DocumentTypes.Where(t => !hideDemo || !t.Demo).ToList();
    }

    public class DocumentType
    {
        public string Name { get; set; }
        public bool Virtual { get; set; }
        public bool Demo { get; set; }
    }

    public class Operation
    {
        public string Name { get; set; }
        public List<Action> Actions { get; set; } = new List<Action>();
        public object ParentActivity { get; set; }
    }

    public class Action
    {
        public string Name { get; set; }
        public bool Interactive { get; set; }
        public string Text { get; set; }
    }

    public class UserList : List<User>
    {
        /// <summary>
        /// The id match is exact and case-sensitive. Find returns the first match, so a duplicate
        /// id resolves to the earlier entry, and no match gives null.
        /// </summary>
        public User FindById(string id) => Find(u => u.Id == id);
        /// <summary>
        /// The name match ignores case using ordinal comparison.
        /// </summary>
        public User FindByName(string name) => Find(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class WarehouseList : List<Warehouse>
    {
        public Warehouse FindById(string id) => Find(w => w.Id == id);
    }

    public class OperationList : List<Operation>
    {
        public Operation FindByName(string name) => Find(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
