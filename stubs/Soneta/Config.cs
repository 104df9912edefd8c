/*
 * Stand-in for the host's Soneta.Config: the configuration tree of one Login's database, in
 * memory. A row stored as an attribute value is kept as its Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;

namespace Soneta.Config
{
    public enum CfgNodeType
    {
        Node,
        Leaf
    }

    public enum AttributeType
    {
        _string,
        _int,
        _bool,
        _guidedRow,
        _memoBin
    }

    public class CfgManager
    {
        public CfgManager(Session session)
        {
            Root = session.Login.Konfiguracja;
        }

        public CfgNode Root { get; }
    }

    public class CfgNode
    {
        private readonly List<CfgNode> wezly = new List<CfgNode>();
        private readonly List<CfgAttribute> atrybuty = new List<CfgAttribute>();

        internal CfgNode(string name, CfgNodeType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }
        public CfgNodeType Type { get; }

        public CfgNode FindSubNode(string name, bool required) => Znajdz(wezly, w => w.Name == name, name, required);

        public CfgNode AddNode(string name, CfgNodeType type)
        {
            var node = new CfgNode(name, type);
            wezly.Add(node);
            return node;
        }

        public CfgAttribute FindAttribute(string name, bool required) => Znajdz(atrybuty, a => a.Name == name, name, required);

        public CfgAttribute AddAttribute(string name, AttributeType type, object value)
        {
            var attribute = new CfgAttribute(name, type) { Value = value };
            atrybuty.Add(attribute);
            return attribute;
        }

        private static T Znajdz<T>(List<T> lista, Func<T, bool> warunek, string name, bool required) =>
            lista.FirstOrDefault(warunek) ?? (required ? throw new KeyNotFoundException(name) : default(T));
    }

    public class CfgAttribute
    {
        private object value;

        internal CfgAttribute(string name, AttributeType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }
        public AttributeType Type { get; }

        public object Value
        {
            get => value;
            set => this.value = value is GuidedRow row ? row.Guid : value;
        }

        private static AttributeType TypeToEnum(Type type)
        {
            if (type == typeof(string))
                return AttributeType._string;
            if (type == typeof(int))
                return AttributeType._int;
            if (type == typeof(bool))
                return AttributeType._bool;
            if (type == typeof(MemoBin))
                return AttributeType._memoBin;
            if (typeof(GuidedRow).IsAssignableFrom(type))
                return AttributeType._guidedRow;
            throw new ArgumentException("Nieobsługiwany typ atrybutu: " + type);
        }
    }
}
