/*
 * Turns a sequence of result items into a chain of linked cko objects. Each link holds a scope
 * that the factory makes from its item.
 */
using System.Collections.Generic;
using System.Linq;

    internal sealed class ChainBuilder
    {
        private readonly ceq.cer factory;

        internal ChainBuilder(ceq.cer factory)
        {
            ArgumentChecks.zwa<ceq.cer>(factory, ResourceLookup.con(-925760422));
            this.factory = factory;
        }

        internal cko BuildChain(bey owner, IEnumerable<ResultItem> items)
        {
            ArgumentChecks.zwa<bey>(owner, ResourceLookup.con(-925760389));
            ArgumentChecks.zwa<IEnumerable<ResultItem>>(items, ResourceLookup.con(-925760797));
            cko chain = null;
            // The items are walked in reverse so that each link can point to the one already
            // built. For A, B, C, the link for C gets null as next, B's link points to C's, A's
            // points to B's, and A's link is returned. An empty sequence returns null.
            foreach (ResultItem item in Enumerable.Reverse<ResultItem>(items))
            {
                chain = this.BuildLink(owner, chain, item);
            }
            return chain;
        }

        private cko BuildLink(bey owner, cko next, ResultItem item)
        {
            ArgumentChecks.zwa<bey>(owner, ResourceLookup.con(-925760389));
            ArgumentChecks.zwa<ResultItem>(item, ResourceLookup.con(-925760769));
            azy created = this.factory.Invoke(item.qel());
            ScopeHandle scope = created as ScopeHandle;
            // The factory's result must be a ScopeHandle whose __nd225245bb2ce9c5a40cc1025() value
            // is either null or accepted by bna.sya. Anything else throws ParseException before a
            // link is made.
            if (scope == null || scope.__nd225245bb2ce9c5a40cc1025() != null && !bna.sya(scope.__nd225245bb2ce9c5a40cc1025()))
            {
                throw new ParseException(ErrorMessages.xmb());
            }
            cko link = new cko(next, scope, item.qek(), owner.rhv());
            return link;
        }
    }
