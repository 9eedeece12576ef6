/*
 * Parses a recipe table from CSV text into rows, and answers which monster a gene/antigen pair
 * produces for a given pair of donors. Each row holds a gene, an antigen, optional source and
 * antipode donor names, and a result name. Parse treats the first usable line as a header when
 * keywords are found in it and maps the columns by heading. Without a header it reads gene,
 * antigen and result from the first three columns. Lookups normalize their keys with the same
 * LabSelectionCsv helpers as Parse and rank the matching rows. The chosen result name is then
 * resolved to a MonsterData through LabMonsterGeneCatalog.
 */
using System;
using System.Collections.Generic;
using Landenia;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// CSV рецептов — можно с колонками «Источник», «Антипод».
    /// Доноры A+B и B+A матчятся автоматически.
    /// </summary>
    public sealed class LabSelectionRecipes
    {
        /// <summary>
        /// Rows keep file order; among rows of equal rank the earliest one wins in FindResultName.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();

        public int Count => _rows.Count;

        public static LabSelectionRecipes Parse(string raw)
        {
            var recipes = new LabSelectionRecipes();
            if (string.IsNullOrWhiteSpace(raw))
                return recipes;

            var lines = LabSelectionCsv.SplitLines(raw);
            // Defaults used when there is no header: gene, antigen and result in columns 0..2, and
            // no donor columns (index -1 makes GetCol return empty).
            int geneCol = 0;
            int antigenCol = 1;
            int resultCol = 2;
            int sourceCol = -1;
            int antipodeCol = -1;
            bool headerResolved = false;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                var cols = LabSelectionCsv.ParseColumns(line);
                // Lines with fewer than three columns are skipped and do not use up the single
                // header check.
                if (cols.Length < 3)
                    continue;

                if (!headerResolved)
                {
                    // Set before the test, so only the first usable line can be a header; if it
                    // does not look like one, it falls through and is parsed as data.
                    headerResolved = true;
                    if (LooksLikeHeader(cols))
                    {
                        ResolveHeader(cols, out geneCol, out antigenCol, out resultCol, out sourceCol, out antipodeCol);
                        continue;
                    }
                }

                string gene = LabSelectionCsv.NormalizeKey(GetCol(cols, geneCol));
                string antigen = LabSelectionCsv.NormalizeKey(GetCol(cols, antigenCol));
                string result = LabSelectionCsv.Normalize(GetCol(cols, resultCol));
                // Gene and antigen use key normalization, while the result uses plain Normalize. A
                // row missing any of the three is dropped.
                if (string.IsNullOrEmpty(gene) || string.IsNullOrEmpty(antigen) || string.IsNullOrWhiteSpace(result))
                    continue;

                // Empty donor names, including those from absent columns, mean the row has no
                // donor filter.
                string sourceName = LabSelectionCsv.NormalizeKey(GetCol(cols, sourceCol));
                string antipodeName = LabSelectionCsv.NormalizeKey(GetCol(cols, antipodeCol));
                recipes._rows.Add(new Row(gene, antigen, sourceName, antipodeName, result));
            }

            return recipes;
        }

        public bool TryGetResult(
            string gene,
            string antigen,
            MonsterData source,
            MonsterData antipode,
            LabMonsterGeneCatalog catalog,
            out MonsterData result)
        {
            result = null;
            if (catalog == null || _rows.Count == 0)
                return false;

            string geneKey = LabSelectionCsv.NormalizeKey(gene);
            string antigenKey = LabSelectionCsv.NormalizeKey(antigen);
            if (string.IsNullOrEmpty(geneKey) || string.IsNullOrEmpty(antigenKey))
                return false;

            string resultName = FindResultName(geneKey, antigenKey, source, antipode, catalog);
            if (string.IsNullOrWhiteSpace(resultName))
                return false;

            // A matching row still yields false when the catalog cannot find a monster by the
            // row's result name.
            return catalog.TryFindMonster(resultName, out result);
        }

        /// <summary>
        /// Runs the same full lookup, including the catalog lookup, and discards the monster.
        /// </summary>
        public bool HasRecipe(
            string gene,
            string antigen,
            MonsterData source,
            MonsterData antipode,
            LabMonsterGeneCatalog catalog) =>
            TryGetResult(gene, antigen, source, antipode, catalog, out _);

        private string FindResultName(
            string geneKey,
            string antigenKey,
            MonsterData source,
            MonsterData antipode,
            LabMonsterGeneCatalog catalog)
        {
            string bestResult = null;
            int bestRank = -1;

            for (int i = 0; i < _rows.Count; i++)
            {
                Row row = _rows[i];
                if (row.Gene != geneKey || row.Antigen != antigenKey)
                    continue;

                // Plain rows rank 2 and donor-filtered rows that match rank 6; filtered rows that
                // do not match are skipped entirely. For rows in the order plain X, matching
                // filtered Y, matching filtered Z, X is taken first, Y replaces it, and Z does not
                // beat Y, so Y is the result. If the only rows are filtered ones that fail to
                // match, the result is null.
                int rank = 2;
                bool hasDonorFilter = !string.IsNullOrEmpty(row.SourceName) || !string.IsNullOrEmpty(row.AntipodeName);
                if (hasDonorFilter)
                {
                    if (!DonorsMatch(row, source, antipode, catalog))
                        continue;
                    rank += 4;
                }

                if (rank > bestRank)
                {
                    bestRank = rank;
                    bestResult = row.ResultName;
                }
            }

            return bestResult;
        }

        /// <summary>
        /// Accepts the donors when they match the row directly, or in swapped order when both names
        /// are set. When only one name is set, either donor may carry it. For example, with a row
        /// naming only source A and donors (B, A), the direct check fails but the single-name check
        /// matches A.
        /// </summary>
        private static bool DonorsMatch(Row row, MonsterData source, MonsterData antipode, LabMonsterGeneCatalog catalog)
        {
            bool hasSource = !string.IsNullOrEmpty(row.SourceName);
            bool hasAntipode = !string.IsNullOrEmpty(row.AntipodeName);
            if (!hasSource && !hasAntipode)
                return true;

            bool sourceMatches = !hasSource || catalog.MonsterMatchesName(source, row.SourceName);
            bool antipodeMatches = !hasAntipode || catalog.MonsterMatchesName(antipode, row.AntipodeName);
            if (sourceMatches && antipodeMatches)
                return true;

            if (hasSource && hasAntipode)
            {
                bool swapped = catalog.MonsterMatchesName(antipode, row.SourceName)
                    && catalog.MonsterMatchesName(source, row.AntipodeName);
                if (swapped)
                    return true;
            }

            if (hasSource != hasAntipode)
            {
                bool singleMatches = hasSource
                    ? catalog.MonsterMatchesName(source, row.SourceName) || catalog.MonsterMatchesName(antipode, row.SourceName)
                    : catalog.MonsterMatchesName(source, row.AntipodeName) || catalog.MonsterMatchesName(antipode, row.AntipodeName);
                if (singleMatches)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Out-of-range indexes, including the -1 used for absent donor columns, read as an empty
        /// cell.
        /// </summary>
        private static string GetCol(string[] cols, int index)
        {
            if (index < 0 || index >= cols.Length)
                return string.Empty;
            return cols[index];
        }

        /// <summary>
        /// A line counts as a header when any cell contains one of these gene, antigen, result or
        /// monster keywords, as checked by LabSelectionCsv.HeaderContains.
        /// </summary>
        private static bool LooksLikeHeader(string[] cols)
        {
            for (int i = 0; i < cols.Length; i++)
            {
                string cell = cols[i];
                if (LabSelectionCsv.HeaderContains(cell, "ген")
                    || LabSelectionCsv.HeaderContains(cell, "антиген")
                    || LabSelectionCsv.HeaderContains(cell, "результат")
                    || LabSelectionCsv.HeaderContains(cell, "монстр")
                    || LabSelectionCsv.HeaderContains(cell, "gene")
                    || LabSelectionCsv.HeaderContains(cell, "result"))
                {
                    return true;
                }
            }

            return false;
        }

        private static void ResolveHeader(
            string[] cols,
            out int geneCol,
            out int antigenCol,
            out int resultCol,
            out int sourceCol,
            out int antipodeCol)
        {
            geneCol = 0;
            antigenCol = 1;
            // Without a result heading, the result defaults to the last column, but never to a
            // column before index 2.
            resultCol = Math.Max(2, cols.Length - 1);
            sourceCol = -1;
            antipodeCol = -1;

            int geneFirst = -1;
            int antigenOnly = -1;
            int resultFound = -1;

            for (int i = 0; i < cols.Length; i++)
            {
                string cell = cols[i];
                // Antigen is tested before gene because an antigen heading also contains the gene
                // keyword. In the other order, the antigen column would be taken as the gene.
                bool isAntigen = LabSelectionCsv.HeaderContains(cell, "антиген")
                    || LabSelectionCsv.HeaderContains(cell, "анти-ген")
                    || (LabSelectionCsv.HeaderContains(cell, "анти") && LabSelectionCsv.HeaderContains(cell, "ген"));

                if (isAntigen)
                {
                    antigenOnly = i;
                    continue;
                }

                if (LabSelectionCsv.HeaderContains(cell, "ген") || LabSelectionCsv.HeaderContains(cell, "gene"))
                {
                    // The first gene heading wins, while for antigen, result, source and antipode
                    // a later matching heading overwrites an earlier one.
                    if (geneFirst < 0)
                        geneFirst = i;
                    continue;
                }

                if (LabSelectionCsv.HeaderContains(cell, "результат")
                    || LabSelectionCsv.HeaderContains(cell, "result")
                    || LabSelectionCsv.HeaderContains(cell, "получится"))
                {
                    resultFound = i;
                    continue;
                }

                if (LabSelectionCsv.HeaderContains(cell, "источник")
                    || LabSelectionCsv.HeaderContains(cell, "донор 1")
                    || LabSelectionCsv.HeaderContains(cell, "монстр 1"))
                {
                    sourceCol = i;
                    continue;
                }

                if (LabSelectionCsv.HeaderContains(cell, "антипод")
                    || LabSelectionCsv.HeaderContains(cell, "донор 2")
                    || LabSelectionCsv.HeaderContains(cell, "монстр 2"))
                {
                    antipodeCol = i;
                }
            }

            // Any column whose heading was not found keeps its default index.
            if (geneFirst >= 0)
                geneCol = geneFirst;
            if (antigenOnly >= 0)
                antigenCol = antigenOnly;
            if (resultFound >= 0)
                resultCol = resultFound;
        }

        private readonly struct Row
        {
            public readonly string Gene;
            public readonly string Antigen;
            public readonly string SourceName;
            public readonly string AntipodeName;
            public readonly string ResultName;

            public Row(string gene, string antigen, string sourceName, string antipodeName, string resultName)
            {
                Gene = gene;
                Antigen = antigen;
                SourceName = sourceName;
                AntipodeName = antipodeName;
                ResultName = resultName;
            }
        }
    }
}
