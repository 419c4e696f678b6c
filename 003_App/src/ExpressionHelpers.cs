/*
 * Checks and lookups over parsed expression nodes. They resolve names in a Filter through bcp,
 * pull a call target out of text, and test node collections and types, reporting failures as
 * ParseException. Several of the methods only forward a single call to the node or source they are
 * given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

    internal static class ExpressionHelpers
    {
        public static acf LookupReference(Filter filter, string name)
        {
            return bcp.qrb(filter, name);
        }

        /// <summary>
        /// Returns null when the text does not start with the fixed prefix. Otherwise the name is
        /// the text after the first '(', cut at the next '(' or ')'. Example: the prefix followed
        /// by foo(bar)baz gives parts[1] = bar)baz and name = bar. Text that has the prefix but no
        /// '(' splits into a single part, so reading parts[1] throws IndexOutOfRangeException.
        /// </summary>
        public static IScopedHost ParseCallTarget(Filter filter, string text)
        {
            if (!text.StartsWith(ResourceLookup.con(-925731787), StringComparison.Ordinal))
            {
                return null;
            }
            char[] openers = new char[1]
            {
                '('
            };
            string[] parts = text.Split(openers);
            string rest = parts[1];
            char[] closers = new char[1]
            {
                ')'
            };
            string name = rest.Split(closers)[0];
            return ViewFactory.qbp(NameFormatter.rjv(ExpressionHelpers.LookupReference(filter, name)));
        }

        public static IScopedHost GetFirstResult(INode node)
        {
            return node.__n18d25ca6e28286cfbe3b96d6();
        }

        public static IdentifierToken GetAmlResult(IQueryNode node)
        {
            return node.GetQueryModel();
        }

        public static IScopedHost GetAvnResult(IExpressionSource source)
        {
            return source.GetLeftExpression();
        }

        /// <summary>
        /// Passes when byh.vui holds in either direction. expected is used only as an
        /// IdentifierToken, so anything else becomes null before the check. On failure the message
        /// names the expected token, and it names the actual node or, when actual is null, a fixed
        /// text.
        /// </summary>
        public static void CheckTypesMatch(ISourceNode actual, ISourceNode expected)
        {
            IdentifierToken token = expected as IdentifierToken;
            if (!byh.vui(token, actual) && !byh.vui(actual, token))
            {
                string description = actual != null ? NameFormatter.rjo(actual) : ResourceLookup.con(-925760082);
                throw new ParseException(ErrorMessages.xms(bcp.qst(token), description));
            }
        }

        /// <summary>
        /// Every item must be a ChildMarker or a TerminalMarker. terminal is reassigned on each
        /// item, so only the last item decides the result. Example: a child followed by a terminal
        /// returns the terminal's zlc(), while a terminal followed by a child throws, and so does
        /// an empty collection.
        /// </summary>
        public static Node GetSingleChw(NodeCollection nodes)
        {
            TerminalMarker terminal = null;
            foreach (IVisitable item in nodes)
            {
                ChildMarker child = item as ChildMarker;
                terminal = item as TerminalMarker;
                if (child == null && terminal == null)
                {
                    throw new ParseException(ErrorMessages.xom());
                }
            }
            if (terminal == null)
            {
                throw new ParseException(ErrorMessages.xom());
            }
            return terminal.zlc();
        }

        /// <summary>
        /// Starts from initial and replaces the result with a ChildMarker's type whenever byh.vui
        /// accepts that type against the current result. Items that are not a ChildMarker are
        /// skipped, and an empty collection returns initial.
        /// </summary>
        public static ISourceNode FindCommonType(NodeCollection nodes, ISourceNode initial)
        {
            ISourceNode result = initial;
            foreach (IVisitable item in nodes)
            {
                ChildMarker child = item as ChildMarker;
                if (child != null && byh.vui(child.__n3c3806eaf934aedc48a81cec(), result))
                {
                    result = child.__n3c3806eaf934aedc48a81cec();
                }
            }
            return result;
        }

        public static bool TryResolveTarget(string name, Filter filter, out Group group)
        {
            group = bcp.qre(filter, name);
            return group != null;
        }

        public static bool IsBkaWithFlag(this IScopedHost host)
        {
            ArgumentChecks.zwa<IScopedHost>(host, ResourceLookup.con(-925733365));
            ISequenced sequenced = host as ISequenced;
            return sequenced != null && byh.vsl(bcp.qub(sequenced));
        }

        /// <summary>
        /// An empty list counts as the same shape. Otherwise every node must match the first node
        /// on both flags and on the formatted name of the type reached through its first result.
        /// When the first node has no type, every node must have no first result.
        /// </summary>
        public static bool AllSameShape(this IList<INode> nodes)
        {
            if (!Enumerable.Any<INode>(nodes))
            {
                return true;
            }
            ISourceNode firstType = ((nodes[0].__n18d25ca6e28286cfbe3b96d6() == null) ? null : nodes[0].__n18d25ca6e28286cfbe3b96d6().__nfc5ca7854d9355f8c675ef84());
            bool firstFlag = nodes[0].__n18648a59236f43ffc82ee6ed();
            bool secondFlag = nodes[0].__n9fca9e547eb35bd1c99213d1();
            foreach (INode node in nodes)
            {
                if (node.__n18648a59236f43ffc82ee6ed() != firstFlag)
                {
                    return false;
                }
                if (node.__n9fca9e547eb35bd1c99213d1() != secondFlag)
                {
                    return false;
                }
                if (firstType != null)
                {
                    if (node.__n18d25ca6e28286cfbe3b96d6() != null && NameFormatter.rjo(node.__n18d25ca6e28286cfbe3b96d6().__nfc5ca7854d9355f8c675ef84()) == NameFormatter.rjo(firstType))
                    {
                        continue;
                    }
                    return false;
                }
                if (node.__n18d25ca6e28286cfbe3b96d6() != null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Null counts as trivial; otherwise the type is trivial when either wz.kck or bna.syd
        /// accepts it.
        /// </summary>
        public static bool IsTrivialType(ISourceNode type)
        {
            return type == null || wz.kck(type) || bna.syd(type);
        }
    }
