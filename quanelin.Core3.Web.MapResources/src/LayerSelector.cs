/*
 * Parses a selector expression into a chain of LayerSelector nodes and uses that chain to filter
 * layer lists. FromExpression calls getNextElement, which finds the next element name or selector
 * character, reads an optional selector value and the relation written before the item, and
 * returns the unparsed rest. Each call yields one node, linked to the previous one through Parent
 * and Child. Matching starts at the head node and moves down the chain, so the last node decides
 * what is returned. ToExpression writes a chain back as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace quanelin.Core3.Web.MapResources
{
    /// <summary>
    /// One step of a parsed selector: the kind of item to match (Element), the test to apply
    /// (Selector and SelectorValue), and the link required to the items matched by the previous
    /// step (ParentRelation). Instances are built only through FromExpression.
    /// </summary>
    public class LayerSelector
    {
        public string Element { get; private set; }
        public char Selector { get; private set; }
        /// <summary>
        /// Kept as parsed, including surrounding single quotes, which the Matches methods strip;
        /// null when Selector is None.
        /// </summary>
        public string SelectorValue { get; private set; }

        public char ParentRelation { get; private set; }
        public LayerSelector Parent { get; private set; }
        public LayerSelector Child { get; private set; }

        private LayerSelector(char relation, string element, char selector, string selectorvalue)
        {
            ParentRelation = relation;
            Selector = selector;
            Element = element;
            SelectorValue = selectorvalue;
        }

        /// <summary>
        /// A Layer node keeps the items whose Name (ByNameId) or Title (ByTitle) equals the value,
        /// ignoring case in the invariant culture, then lets its Child narrow that subset. A
        /// Mapresource node tests nothing itself and hands the whole input to its Child. Any other
        /// element, or a Mapresource node without a Child, yields an empty list. ParentRelation is
        /// not used here.
        /// </summary>
        public IEnumerable<LayerResource> Matches(IEnumerable<LayerResource> layers)
        {
            // 'xyz' -> xyz
            string val = SelectorValue;
            // Drops the first and last character, so 'Roads' becomes Roads; the parser has already
            // checked that a quoted value ends with a quote.
            if (!string.IsNullOrEmpty(val) && val[0] == '\'')
                val = val.Substring(1, val.Length - 2);

            List<LayerResource> res = new List<LayerResource>();

            if (Element == LayerSelectorElement.Layer)
            {
                foreach (LayerResource l in layers)
                {
                    string value = null;

                    if (Selector == LayerSelectorSelector.ByNameId)
                    {
                        value = l.Name;
                    }
                    else if (Selector == LayerSelectorSelector.ByTitle)
                    {
                        value = l.Title;
                    }

                    // With Selector None both value and val are null, and string.Equals returns
                    // true for two nulls, so every layer is kept.
                    if (string.Equals(value, val, StringComparison.InvariantCultureIgnoreCase))
                    {
                        res.Add(l);
                    }
                }

                if (Child != null)
                {
                    res = new List<LayerResource>(Child.Matches(res));
                }
            }
            else if (Element == LayerSelectorElement.Mapresource)
            {
                if (Child != null)
                {
                    res = new List<LayerResource>(Child.Matches(layers));
                }

            }

            return res;
        }

        /// <summary>
        /// Each node tests the whole of layers with IsMatch, not only the previous node's hits;
        /// those hits arrive as parentmatches and only decide which of this node's hits survive.
        /// Example: for a chain A then B with the descendant relation, the result is each layer
        /// matching B that has some ancestor matching A.
        /// </summary>
        public IEnumerable<ILayerInfo> Matches(IEnumerable<ILayerInfo> layers, IEnumerable<ILayerInfo> parentmatches = null)
        {
            // 'xyz' -> xyz
            string val = SelectorValue;
            if (!string.IsNullOrEmpty(val) && val[0] == '\'')
                val = val.Substring(1, val.Length - 2);

            List<ILayerInfo> res = new List<ILayerInfo>();
                foreach (ILayerInfo l in layers)
                {
                    if (IsMatch(l, val, Selector, Element))
                    {
                        res.Add(l);
                    }
                }

                // The head node gets no parentmatches, so its hits stay as found; a ParentRelation
                // other than Children or Descendant also leaves them unfiltered.
                if (parentmatches != null)
                {
                    if (ParentRelation == LayerSelectorRelation.Children)
                    {
                        res = HasAnyParent(res, parentmatches);
                    }
                    else if (ParentRelation == LayerSelectorRelation.Descendant)
                    {
                        res = HasAnyAntecessor(res, parentmatches, layers);
                    }
                }
                IEnumerable<ILayerInfo> matches;
                if (Child == null)
                {
                    matches = res;
                }
                else
                {
                    matches = Child.Matches(layers, res);
                }

                return matches;
        }


        /// <summary>
        /// Element Layer accepts only LayerInfo instances and Mapresource only MapInfo instances;
        /// any other element skips the type test. With Selector None the type test alone decides.
        /// Otherwise Name or Title is compared with val ignoring case, and an unknown selector
        /// compares null with val.
        /// </summary>
        private static bool IsMatch(ILayerInfo l, string val, char selector, string element)
        {
            if (element == LayerSelectorElement.Layer)
            {
                if (!(l is LayerInfo))
                {
                    return false;
                }
            }
            else if (element == LayerSelectorElement.Mapresource)
            {
                if (!(l is MapInfo))
                {
                    return false;
                }
            }

            if (selector == LayerSelectorSelector.None)
                return true;

            
            string value = null;

            if (selector == LayerSelectorSelector.ByNameId)
            {
                value = l.Name;
            }
            else if (selector == LayerSelectorSelector.ByTitle)
            {
                value = l.Title;
            }

            if (string.Equals(value, val, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps each child whose ParentName equals the Name of some parent, comparing
        /// case-sensitively. The break adds a child once even when several parents carry that name,
        /// and the order of childs is kept.
        /// </summary>
        private static List<ILayerInfo> HasAnyParent(IEnumerable<ILayerInfo> childs, IEnumerable<ILayerInfo> parents)
        {
            List<ILayerInfo> res = new List<ILayerInfo>();

            foreach (ILayerInfo l in childs)
            {
                foreach (ILayerInfo p in parents)
                {
                    if (l.ParentName == p.Name)
                    {
                        res.Add(l);
                        break;
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Climbs one level per call: compares ParentName with antecessor.Name, otherwise finds the
        /// first layer in alllayers named ParentName and repeats from it. Returns false at a layer
        /// without ParentName or when that name is not found, since FirstOrDefault then gives null.
        /// Example: C has parent B and B has parent A, so HasAntecessor(C, A) looks at C, then B,
        /// and returns true.
        /// </summary>
        private static bool HasAntecessor(ILayerInfo child, ILayerInfo antecessor, IEnumerable<ILayerInfo> alllayers)
        {
            if (child == null || string.IsNullOrEmpty(child.ParentName))
            {
                return false;
            }

            if (child.ParentName == antecessor.Name)
            {
                return true;
            }

            return HasAntecessor(alllayers.Where(l => l.Name == child.ParentName).FirstOrDefault(), antecessor, alllayers);
        }

        /// <summary>
        /// Descendant counterpart of HasAnyParent: keeps each child once if any parent appears
        /// anywhere in its ancestor chain.
        /// </summary>
        private static List<ILayerInfo> HasAnyAntecessor(IEnumerable<ILayerInfo> childs, IEnumerable<ILayerInfo> parents, IEnumerable<ILayerInfo> alllayers)
        {
            List<ILayerInfo> res = new List<ILayerInfo>();

            foreach (ILayerInfo l in childs)
            {
                foreach (ILayerInfo p in parents)
                {
                    if (HasAntecessor(l, p, alllayers))
                    {
                        res.Add(l);
                        break;
                    }
                }
            }

            return res;
        }

        private static IEnumerable<ILayerInfo> GetDescendant(IEnumerable<ILayerInfo> layers, string rootname)
        {
            List<ILayerInfo> layersl = new List<ILayerInfo>();
            foreach (ILayerInfo l in layers)
            {
                if (l.Name != rootname && l.ParentName == rootname)
                {
                    layersl.Add(l);
                    layersl.AddRange(GetDescendant(layers, l.Name));
                }
            }

            return layersl;
        }

        private static IEnumerable<ILayerInfo> GetChildren(IEnumerable<ILayerInfo> layers, string rootname)
        {
            List<ILayerInfo> layersl = new List<ILayerInfo>();
            foreach (ILayerInfo l in layers)
            {
                if (l.Name != rootname && l.ParentName == rootname)
                {
                    layersl.Add(l);
                }
            }

            return layersl;
        }


        /// <summary>
        /// Only whitespace may separate the item from a relation character before it; any other
        /// non-blank character there throws. If nothing but whitespace lies before the item, or
        /// startpos is -1 because the item starts the expression, the loop finds nothing and
        /// Descendant is returned.
        /// </summary>
        private static char findRelation(string exp, int startpos)
        {
            char relation = LayerSelectorRelation.Descendant;

            for (int i = startpos; i > -1; i--)
            {
                // The slice grows leftward from startpos, so after Trim r[0] is the nearest
                // non-blank char at or before startpos.
                string r = exp.Substring(i, startpos - i + 1).Trim();
                if (r.Length > 0)
                {
                    if (LayerSelectorRelation.IsRelation(r[0]))
                    {
                        relation = r[0];
                        break;
                    }
                    else
                    {
                        throw new InvalidOperationException(string.Format("relation '{0}' not supported.", r[0]));
                    }
                }
            }

            return relation;
        }

        /// <summary>
        /// Reads a selector value from startpos. A quoted value runs to the next quote and keeps
        /// both quotes. An unquoted value runs up to a space or relation char. resendpos points at
        /// the last char taken.
        /// </summary>
        private static string findSelectorValue(string exp, out int resendpos, int startpos = 0)
        {
            int pos = 0;

            // Quoted mode is decided once by exp[startpos]; each step then peeks at the following
            // character, so the opening quote never ends the value. Example: with exp x'ab' and
            // startpos 1, the peek finds the quote at index 4 when pos is 2, pos becomes 3,
            // resendpos is 4, and 'ab' is returned with its quotes.
            for (; exp.Length > startpos + pos; pos++)
            {
                char c = exp[startpos + pos];

                if (exp[startpos] == '\'')
                {
                    int nextpos = startpos + pos + 1;
                    if (nextpos < exp.Length && exp[nextpos] == '\'')
                    {
                        // closing quote found
                        pos++;
                        break;
                    }
                }
                else
                {
                    if (c == ' ' || LayerSelectorRelation.IsRelation(c))
                    {
                        // space, tab, or relation found: the value ends before it
                        pos--;
                        break;
                    }
                }
            }

            // endpos = pos of start (relative) + length
            resendpos = startpos + pos;

            // trim out whitespace
            return exp.Substring(startpos, startpos + pos + 1 <= exp.Length ? pos + 1 : pos).Trim();
        }

        /// <summary>
        /// Whitespace and relation characters restart the candidate just after them. Otherwise the
        /// candidate grows one character at a time and is tested with IsElement, so the shortest
        /// prefix that is an element name wins. If it is not yet an element but its newest
        /// character is a selector, that character alone is returned. Returns null, with both
        /// positions 0, when neither is found. resendpos is the element's last index, or one past a
        /// selector.
        /// </summary>
        private static string findSelectorOrElement(string exp, out int resstartpos, out int resendpos)
        {
            // start pos of the found element or selector
            int spos = 0;
            // selector or element pos
            int pos = 0;

            string foundvalue = null;

            // endpos
            int endpos = 0;

            int startpos = 0;

            while (exp.Length > startpos + pos)
            {
                // current char
                char c = exp[startpos + pos];

                if (char.IsWhiteSpace(c) || LayerSelectorRelation.IsRelation(c))
                    // space or relation
                {
                    startpos = startpos + pos + 1;
                    pos = 0;
                }

                else
                {
                    // get value of found element or selector
                    string val = exp.Substring(startpos, pos + 1);

                    if (LayerSelectorElement.IsElement(val))
                    {
                        foundvalue = val;
                        spos = startpos;
                        endpos = startpos + pos;
                        break;
                    }
                    else if (LayerSelectorSelector.IsSelector(c))
                    {
                        foundvalue = c.ToString();
                        spos = startpos + pos;
                        endpos = spos + 1;
                        break;
                    }
                    else
                    {
                        pos++;
                    }
                }
            }

            resendpos = endpos;
            resstartpos = spos;

            return foundvalue;
        }

        /// <summary>
        /// An element may be followed at once by a selector character; a selector without an
        /// element gets the element All. A selector needs a non-empty value, and a quoted value
        /// must end with a quote. The relation is looked for just before where the item starts. The
        /// returned rest begins after the selector value, or after the element when there is no
        /// selector.
        /// </summary>
        private static string getNextElement(string expression, out string element, out char selector, out string selectorvalue, out char parentrelation)
        {
            int selPos = -1;
            char sel;
            int spos = -1;
            int endpos = -1;

            string fv = findSelectorOrElement(expression, out spos, out endpos);
            if (fv == null)
            {
                throw new InvalidOperationException("no element or selector found.");
            }

            // either element or selector found

            bool elementfound = !LayerSelectorSelector.IsSelector(fv);

            if (elementfound)
            {
                if (expression.Length > endpos + 1)
                {
                    sel = expression[endpos + 1];
                    selPos = endpos + 1;

                }
                else
                {
                    sel = LayerSelectorSelector.None;
                }

                // Any character after the element that is not a selector means the element has no
                // selector.
                if (!LayerSelectorSelector.IsSelector(sel))
                {
                    sel = LayerSelectorSelector.None;
                }
            }
            else
            {
                // selector was found 

                selPos = spos;

                sel = fv[0];

                fv = LayerSelectorElement.All;
            }



            int selectorValueEndPos = 0;
            string sv = null;
            if (sel != LayerSelectorSelector.None)
            {
                sv = findSelectorValue(expression, out selectorValueEndPos, selPos + 1);

                if (string.IsNullOrEmpty(sv))
                {
                    throw new InvalidOperationException("no selector value found");
                }
                // Check for single quote 
                if (sv[0] == '\'')
                {
                    // no ending quote found
                    if (sv[sv.Length - 1] != '\'')
                    {
                        throw new InvalidOperationException("selector value has no closing quote");
                    }
                }
            }

            // search for relation
            char r = findRelation(expression, elementfound ? spos - 1 : selPos - 1);


            element = fv;
            selector = sel;
            selectorvalue = sv;
            parentrelation = r;

            int next = sel == LayerSelectorSelector.None ? endpos + 1 : selectorValueEndPos + 1;

            string remain = string.Empty;

            if (expression.Length > next)
            {
                remain = expression.Substring(next);
            }

            return remain;
        }
        /// <summary>
        /// Each call parses one item, links it under rootls, and parses the remaining text as its
        /// Child, so the chain grows by one node per recursion. Parse errors surface as
        /// InvalidOperationException.
        /// </summary>
        public static LayerSelector FromExpression(string expression, LayerSelector rootls)
        {
            if (string.IsNullOrEmpty(expression))
            {
                throw new ArgumentNullException("expression", "expression cannot be null or empty");
            }
            if (rootls == null)
            {
                throw new ArgumentNullException("rootls");
            }

            string element = null;
            char selector;
            string selectorvalue = null;
            char parentrelation;

            string exp = expression;

            exp = getNextElement(exp, out element, out selector, out selectorvalue, out parentrelation);

            LayerSelector curSel = new LayerSelector(parentrelation, element, selector, selectorvalue);

            curSel.Parent = rootls;

            if (!string.IsNullOrEmpty(exp))
            {
                curSel.Child = FromExpression(exp, curSel);
            }

            return curSel;
        }

        /// <summary>
        /// Entry point for a whole expression; unlike the two-argument overload it leaves the head
        /// node's Parent null.
        /// </summary>
        public static LayerSelector FromExpression(string expression)
        {
            if (string.IsNullOrEmpty(expression))
            {
                throw new ArgumentNullException("expression", "expression cannot be null or empty");
            }

            string element = null;
            char selector;
            string selectorvalue = null;
            char parentrelation;

            string exp = expression;



            exp = getNextElement(exp, out element, out selector, out selectorvalue, out parentrelation);

            LayerSelector curSel = new LayerSelector(parentrelation, element, selector, selectorvalue);

            if (!string.IsNullOrEmpty(exp))
            {
                curSel.Child = FromExpression(exp, curSel);
            }

            return curSel;
        }

        /// <summary>
        /// A (char)0 selector is left out here, and so is the descendant relation ' ', which the
        /// blank before the child stands for.
        /// </summary>
        public string ToExpression()
        {
            string ret = string.Empty;

            if (ParentRelation != LayerSelectorRelation.Descendant)
            {
                ret += ParentRelation.ToString() + " ";
            }

            ret += string.Format("{0}{1}{2}", this.Element, this.Selector == LayerSelectorSelector.None ? string.Empty : this.Selector.ToString(), this.SelectorValue);

            if (Child != null)
            {
                // The joining blank is skipped when the text is parsed again, where findRelation
                // reads it as the descendant relation.
                ret = ret + " " + Child.ToExpression();
            }

            return ret;
        }
    }
}
