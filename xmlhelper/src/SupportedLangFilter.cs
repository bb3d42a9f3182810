/*
 * Tests language tags by case-insensitive prefix match against one stored tag. LangFilters
 * combines several filters, and a tag qualifies when any one of them accepts it.
 */
using System;
using System.Collections.Generic;

using utilities;
using LogWrapper;


namespace xmlhelper
{
    /// <summary>
    /// A filter to filter out any support lang that not start with the specific lang.
    /// </summary>
    public class SupportedLangFilter
    {
        protected string _lang = string.Empty;

        public SupportedLangFilter(string lang)
        {
            _lang = lang;
        }


        public SupportedLangFilter()
        {
            _lang = null;
        }

        public virtual bool Qualify(string lang) {
            
            // A null or empty value on either side never qualifies, so a filter built with the
            // parameterless constructor rejects every tag.
            if(string.IsNullOrEmpty(_lang) || string.IsNullOrEmpty(lang))
            {
                return false;
            }

            // A filter built with "ja" accepts "ja-jp" and "JA-JP" but rejects "en-us".
            return lang.StartsWith(_lang, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Built through the base class's parameterless constructor, so its own _lang is null; only the
    /// filters it holds decide the result.
    /// </summary>
    class LangFilters : SupportedLangFilter
    {
        protected List<SupportedLangFilter> _filters;

        public void Add(SupportedLangFilter filter) {
            if (_filters == null) _filters = new List<SupportedLangFilter>();

            _filters.Add(filter);
        }

        public override bool Qualify(string lang)
        {
           // With no filters added, every tag is rejected.
           if(_filters == null)
           {
               return false;
           }

           foreach(SupportedLangFilter filter in _filters)
           {
               // Stops at the first filter that accepts the tag.
               if(filter.Qualify(lang))
               {
                   return true;
               }
           }

           return false;
        }


    }
}
