/*
 * Writes one merged settings response as XML through the base writer. The two SettingsBuilder
 * inputs are merged first, and then each part of the result is written as its own element in a
 * fixed order. When the merge yields nothing, only a short fallback form is written instead. Time
 * values are either formatted from DateTimeOffset or taken as stored strings, depending on pgt().
 * A nested settings section goes to a bxn writer that is built from base.svx() on first use.
 */
using System;
using System.Collections.Generic;

    internal sealed class XmlResponseWriter : blc
    {
        /// <summary>
        /// Created by GetHashWriter on first use and reused for every later response written by
        /// this instance.
        /// </summary>
        private bxn hashWriter;

        internal XmlResponseWriter(ContentTransformer transformer) : base(transformer)
        {

        }

        private bxn GetHashWriter()
        {
            return this.hashWriter ?? (this.hashWriter = new bxn(base.svx()));
        }

        /// <summary>
        /// The element order is fixed: the vlp value, the optional vln text, the optional first
        /// time, and the second time, which is always written and falls back to fallbackValue. Then
        /// come the warnings or the siv() call, the notes, the routes, the batches, the optional
        /// vlj value, and last the optional nested settings section.
        /// </summary>
        internal void WriteResponse(SettingsBuilder current, SettingsBuilder previous, string fallbackValue)
        {
            // The onb() value from pgw() is the third input to the merge. A null result switches
            // to the short form below.
            SettingsBuilder merged = ConfigMerger.MergeConfig(current, previous, this.pgw().onb());
            if (merged == null)
            {
                // Short form: one element with no value argument, then the second-time element
                // carrying fallbackValue, then siv(), and nothing else.
                base.swh(string.Empty, ResourceLookup.con(-925752877), ResourceLookup.con(-925751791));
                base.swg(string.Empty, ResourceLookup.con(-925752427), ResourceLookup.con(-925751791), fallbackValue);
                base.siv();
                return;
            }
            base.sis(string.Empty, ResourceLookup.con(-925752877), ResourceLookup.con(-925751791), merged.vlp());
            TextConstruct text = merged.vln();
            if (text != null)
            {
                base.sis(string.Empty, ResourceLookup.con(-925752371), ResourceLookup.con(-925751791), text);
            }
            string firstTime;
            // pgt() picks the time source. When it is false, the DateTimeOffset from vlh() is
            // formatted by brr.tzi; when it is true, the string from vlt() is used as it is. A
            // missing value leaves firstTime null, and the element is then skipped.
            if (!this.pgt())
            {
                DateTimeOffset? firstValue = merged.vlh();
                if (!firstValue.HasValue)
                {
                    firstTime = null;
                }
                else
                {
                    firstTime = brr.tzi(merged.vlh().Value);
                }
            }
            else
            {
                firstTime = merged.vlt();
            }
            if (firstTime != null)
            {
                base.swg(string.Empty, ResourceLookup.con(-925752421), ResourceLookup.con(-925751791), firstTime);
            }
            string secondTime;
            if (!this.pgt())
            {
                DateTimeOffset? secondValue = merged.vlr();
                if (!secondValue.HasValue)
                {
                    secondTime = null;
                }
                else
                {
                    secondTime = brr.tzi(merged.vlr().Value);
                }
            }
            else
            {
                secondTime = merged.vlv();
            }
            // Unlike the first time, this element is always written: a null from either source is
            // replaced by fallbackValue.
            secondTime = secondTime ?? fallbackValue;
            base.swg(string.Empty, ResourceLookup.con(-925752427), ResourceLookup.con(-925751791), secondTime);
            // Set once a warning element has been written. When none is written, whether the list
            // is null or empty, siv() is called in its place.
            bool wroteWarning = false;
            IEnumerable<Channel2> warnings = merged.vkt();
            if (warnings != null)
            {
                foreach (Channel2 warning in warnings)
                {
                    // A null entry stops the whole response with ParseException; nothing written
                    // before it is undone here.
                    if (warning == null)
                    {
                        throw new ParseException(ErrorMessages.wkb());
                    }
                    base.svw().WriteStartElement(string.Empty, ResourceLookup.con(-925751533), ResourceLookup.con(-925751791));
                    base.siw(warning);
                    base.svw().WriteEndElement();
                    wroteWarning = true;
                }
            }
            if (!wroteWarning)
            {
                base.siv();
            }
            IEnumerable<Channel2> notes = merged.vkz();
            if (notes != null)
            {
                foreach (Channel2 note in notes)
                {
                    if (note == null)
                    {
                        throw new ParseException(ErrorMessages.wkd());
                    }
                    base.svw().WriteStartElement(string.Empty, ResourceLookup.con(-925751520), ResourceLookup.con(-925751791));
                    base.siw(note);
                    base.svw().WriteEndElement();
                }
            }
            IEnumerable<Route> routes = merged.vlf();
            if (routes != null)
            {
                foreach (Route route in routes)
                {
                    if (route == null)
                    {
                        throw new ParseException(ErrorMessages.wke());
                    }
                    // Each route is written through six with null as its second argument.
                    base.six(route, null);
                }
            }
            IEnumerable<Batch> batches = merged.vkx();
            if (batches != null)
            {
                foreach (Batch batch in batches)
                {
                    if (batch == null)
                    {
                        throw new ParseException(ErrorMessages.wkc());
                    }
                    base.sit(batch);
                }
            }
            if (merged.vlj() != null)
            {
                base.sis(string.Empty, ResourceLookup.con(-925752405), ResourceLookup.con(-925751791), merged.vlj());
            }
            SettingsWriter writer = merged.vll();
            if (writer != null)
            {
                base.svw().WriteStartElement(string.Empty, ResourceLookup.con(-925752392), ResourceLookup.con(-925751791));
                bool written;
                // The written flag that voa reports is not checked here; the wrapper element is
                // closed either way.
                this.GetHashWriter().voa(writer, null, fallbackValue, out written);
                base.svw().WriteEndElement();
            }
        }
    }
