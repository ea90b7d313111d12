/*
 * Stores the cloak prefab names fused into an item as one pipe-joined string under a single key in
 * the item's custom data dictionary. GetSources parses that string into a list. AddSources reads
 * the current list through GetSources, merges in new names and writes the joined result back.
 * HasSource does a case-insensitive lookup over the parsed list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OdinsMantle;

internal static class FusionData
{
    private const string SourcesKey = "OdinsMantle_FusedCloaks";
    private const char Separator = '|';

    internal static List<string> GetSources(ItemDrop.ItemData? item)
    {
        if (item?.m_customData is null)
        {
            return new List<string>();
        }

        if (!item.m_customData.TryGetValue(SourcesKey, out string? value))
        {
            return new List<string>();
        }

        // Entries are not trimmed on read. Splitting "CapeAsh||capeash" drops the empty middle
        // entry, and Distinct removes "capeash" as a case-insensitive duplicate of the first
        // entry, leaving only "CapeAsh".
        return string.IsNullOrWhiteSpace(value)
            ? new List<string>()
            : value.Split(Separator)
                .Where(source => !string.IsNullOrWhiteSpace(source))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
    }

    internal static void AddSources(ItemDrop.ItemData? item, IEnumerable<string> sourceNames)
    {
        if (item is null || sourceNames is null)
        {
            return;
        }

        // The dictionary is created before the final write so that write has somewhere to store
        // the value. GetSources returns an empty list for a new dictionary.
        item.m_customData ??= new Dictionary<string, string>();

        List<string> sources = GetSources(item);
        foreach (string source in sourceNames)
        {
            if (!string.IsNullOrWhiteSpace(source))
            {
                string normalizedSource = source.Trim();
                // A name containing the separator is skipped, because joining it would split it
                // into several entries on the next read. Names are compared case-insensitively, so
                // "capeash" is not added when "CapeAsh" is already stored.
                if (!normalizedSource.Contains(Separator) && !sources.Contains(normalizedSource, StringComparer.OrdinalIgnoreCase))
                {
                    sources.Add(normalizedSource);
                }
            }
        }

        item.m_customData[SourcesKey] = string.Join(Separator.ToString(), sources);
    }

    internal static bool HasSource(ItemDrop.ItemData? item, string sourceName)
    {
        return !string.IsNullOrWhiteSpace(sourceName) &&
               GetSources(item).Contains(sourceName, StringComparer.OrdinalIgnoreCase);
    }
}
