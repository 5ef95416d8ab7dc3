// Stand-in for the host framework: navigation over target-definition tables and job results (Intel.DAL.Common.IState).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Intel.DAL.Common.IState
{
    /// <summary>An element of a target-definition table.</summary>
    public interface IStateNav
    {
        string Name { get; }
        IStateNavIterator GetNextGenNodes();
        bool TryGetTagValue(string tagName, out string value);
    }

    /// <summary>A cursor over sibling elements that is also enumerable.</summary>
    public interface IStateNavIterator : IEnumerable<IStateNav>
    {
        int Count { get; }
        IStateNav Current { get; }
        bool MoveNext();
    }

    /// <summary>The result of a memory read.</summary>
    public interface IStateAccess
    {
        object Read();
    }

    /// <summary>An XML element seen as a table element: tags are its attributes, next generation its children.</summary>
    public class XmlStateNav : IStateNav
    {
        private readonly XElement _element;

        public XmlStateNav(XElement element)
        {
            _element = element;
        }

        public string Name
        {
            get { return _element.Name.LocalName; }
        }

        public IStateNavIterator GetNextGenNodes()
        {
            return new XmlStateNavIterator(_element.Elements());
        }

        public bool TryGetTagValue(string tagName, out string value)
        {
            XAttribute attribute = _element.Attribute(tagName);
            value = attribute == null ? null : attribute.Value;
            return attribute != null;
        }
    }

    public class XmlStateNavIterator : IStateNavIterator
    {
        private readonly List<IStateNav> _items;
        private int _index = -1;

        public XmlStateNavIterator(IEnumerable<XElement> elements)
        {
            _items = elements.Select(e => (IStateNav)new XmlStateNav(e)).ToList();
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public IStateNav Current
        {
            get { return _index >= 0 && _index < _items.Count ? _items[_index] : null; }
        }

        public bool MoveNext()
        {
            if (_index < _items.Count)
            {
                _index++;
            }
            return _index < _items.Count;
        }

        public IEnumerator<IStateNav> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Holds the value a job read.</summary>
    public class StateAccess : IStateAccess
    {
        private readonly object _value;

        public StateAccess(object value)
        {
            _value = value;
        }

        public object Read()
        {
            return _value;
        }
    }
}
