/*
 * Stores typed values as attributes of one configuration node under the enova configuration root,
 * reached by walking the Path segments from Root. SetValue and GetNode create any missing segment
 * inside a committed transaction. GetValue only reads and falls back to a default when anything is
 * missing. Values are converted on the way in (byte arrays to MemoBin, enums to their names) and
 * back on the way out, where stored Guids become table rows.
 */
using System;
using System.Linq;
using System.Reflection;
using Soneta.Business;
using Soneta.Config;

namespace DorbeNor.Enova.ImportZLA
{
    /// <summary>
    /// Base class to set and read configurtion que in enova
    /// </summary>
    public abstract class EnovaConfig : ISessionable {
        private readonly Session session;

        /// <summary>
        /// path - path to sub node inside PRO path
        /// </summary>
        public EnovaConfig(ISessionable sessionable, params string[] path)
        {
            // Only a null array or one whose segments are all blank is rejected; a path with some
            // blank segments passes.
            if (path == null || path.All(string.IsNullOrWhiteSpace)) {
                throw new System.ArgumentException("path cannot be null or empty");
            }

            Path = path;

            // Throws when sessionable or its Session is null; the kept session backs every
            // transaction and table lookup below.
            session = sessionable?.Session ?? throw new System.ArgumentNullException(nameof(sessionable));
            CfgManager cfgManager = new CfgManager(sessionable.Session);
            Root = cfgManager.Root;
        }

        protected string[] Path { get; private set; }
        /// <value>Root for config in enova</value>
        protected CfgNode Root { get; private set; }

        Session ISessionable.Session
        {
            get { return session; }
        }

        /// <summary>
        /// Returns the node at Path, adding each missing segment (the last as a Leaf, the others as
        /// Node) and committing so the created nodes persist.
        /// </summary>
        protected CfgNode GetNode() {
            using ITransaction t = session.Logout(true);

            CfgNode node = Root;
            for (int i = 0; i < Path.Length; i++) {
                CfgNode parent = node.FindSubNode(Path[i], false);
                if (parent == null) {
                    parent = node.AddNode(Path[i], i + 1 == Path.Length ? CfgNodeType.Leaf : CfgNodeType.Node);
                }
                node = parent;
            }
            t.Commit();

            return node;
        }
        #pragma warning disable S3011
        /// <summary>
        /// CfgAttribute.TypeToEnum is non-public and static, so it is found once by reflection and
        /// invoked with a null target.
        /// </summary>
        private static readonly MethodInfo typeToEnumMethodInfo = typeof(CfgAttribute).GetMethod(
            name: "TypeToEnum",
            bindingAttr: BindingFlags.NonPublic | BindingFlags.Static
        );
        #pragma warning restore S3011

        /// <summary>
        /// Repeats the GetNode walk in its own transaction, so creating the path and writing the
        /// attribute commit together.
        /// </summary>
        protected void SetValue<T>(string name, T value){
            using ITransaction t = session.Logout(true);
            /*Przejscie do wezla*/
            CfgNode node = Root;
            for (int i = 0; i < Path.Length; i++) {
                CfgNode parent = node.FindSubNode(Path[i], false);
                if (parent == null) {
                    parent = node.AddNode(Path[i], i + 1 == Path.Length ? CfgNodeType.Leaf : CfgNodeType.Node);
                }
                node = parent;
            }


            /*Zapisanie atrybutu*/
            (AttributeType attributeType, object output) = GetAndProcessAttributeType<T>(value, value);

            // An existing attribute only gets the new value; a new one is added with the type
            // derived from the converted output.
            CfgAttribute attribute = node.FindAttribute(name, false);
            if (attribute != null)
            {
                attribute.Value = output;
            }
            else
            {
                node.AddAttribute(name, attributeType, output);
            }
            t.Commit();
        }
        /// <summary>
        /// A missing segment, attribute or value yields defaultValue, and nothing is created.
        /// </summary>
        protected T GetValue<T>(string name, T defaultValue = default) {
            CfgNode node = Root;
            foreach (string key in Path) {
                node = node.FindSubNode(key, false);
                if (node == null) {
                    return defaultValue;
                }
            }

            object nodeValue = node.FindAttribute(name, false)?.Value;
            if (nodeValue == null) {
                return defaultValue;
            }

            // Enums are stored as their names, so the text is parsed back when it matches a member
            // name of T.
            if (typeof(T).IsEnum && Enum.GetNames(typeof(T)).Contains(nodeValue.ToString())) {
                return (T)Enum.Parse(typeof(T), nodeValue.ToString());
            } else {
                if (nodeValue is Guid guid) {
                    if (typeof(T) != typeof(System.Guid)) {
                        // A Guid read as any T other than Guid is a row key: the row from the
                        // table registered for T is returned, or defaultValue when there is no
                        // such table or row.
                        if (session.Tables[typeof(T)] is GuidedTable table && table.Contains(guid)) {
                            return (T)(object)table[guid];
                        } else {
                            return defaultValue;
                        }
                    }
                } else if (nodeValue is MemoBin memoBin && typeof(T) == typeof(byte[])) {
                    return (T)(object)memoBin.Data;
                }

                return (T)nodeValue;
            }
        }
        
        /// <summary>
        /// output starts as value and is replaced by a MemoBin for byte arrays or by the name for
        /// enums; the attribute type comes from output's runtime type, or from T when output is
        /// null.
        /// </summary>
        private static (AttributeType, object) GetAndProcessAttributeType<T>(T value, object output) {
            if (typeof(T) == typeof(byte[])) {
                output = (MemoBin)(byte[])(object)value;
            }
            if (typeof(T).IsEnum) {
                output = value.ToString();   
            }
            return ((AttributeType) typeToEnumMethodInfo.Invoke(null, new object[] { output?.GetType() ?? typeof(T) }), output);
        }
    }
}
