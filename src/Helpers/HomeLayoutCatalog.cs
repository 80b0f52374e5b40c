/*
 * Describes the home-page layouts an editor can pick, and looks them up by id. Each layout record
 * holds display texts and a list of grid cells. Each cell gives its kind, an optional box number,
 * a 1-based column and row, and its column and row spans. Two private helpers build the cells, the
 * static list All holds the six layouts, and Find resolves an id against that list. Normalize
 * builds on Find to turn free-form input into the id as stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace obrono.lib.helpers.Helpers
{
    /// <summary>
    /// A single cell of a home-page layout grid: where it sits and how large it is.
    /// <paramref name="Kind"/> is <c>"box"</c> (numbered, receives an editorial piece) or
    /// <c>"banner"</c> (no number, receives content configured on the block in the manager).
    /// </summary>
    public sealed record HomeLayoutCell(string Kind, int? Box, int Col, int Row, int ColSpan, int RowSpan);

    /// <summary>
    /// One home-page layout option the content editor can pick for the website home block.
    /// Boxes are numbered in posting order: box 1 receives the first editorial piece, box 2 the
    /// second, and so on.
    /// </summary>
    public sealed record HomeLayout(
        string Id,
        string Name,
        string EditorName,
        string Summary,
        int Boxes,
        bool Banner,
        IReadOnlyList<HomeLayoutCell> Cells,
        string[] Structure,
        string BestFor,
        string Consider
    );

    /// <summary>
    /// The catalogue of home-page layouts the content editor can choose from. Bundled with the
    /// release: a new layout is a new entry here.
    /// </summary>
    public static class HomeLayoutCatalog
    {
        /// <summary>
        /// Builds a numbered box cell. Spans default to 1, so most calls name only the number and
        /// position; Box(1, 1, 1, 1, 3) is box 1 at column 1, row 1, spanning three rows.
        /// </summary>
        private static HomeLayoutCell Box( int n, int col, int row, int colSpan = 1, int rowSpan = 1 ) {
            return new HomeLayoutCell( "box", n, col, row, colSpan, rowSpan );
        }

        /// <summary>
        /// Builds a banner cell, whose Box number is null because it receives no editorial piece.
        /// </summary>
        private static HomeLayoutCell Banner( int col, int row, int colSpan = 1, int rowSpan = 1 ) {
            return new HomeLayoutCell( "banner", null, col, row, colSpan, rowSpan );
        }

        /// <summary>
        /// Each entry's cells tile a 3-by-3 grid exactly. In layout02, box 1 covers 2 columns by 3
        /// rows (6 positions) and three single cells fill the third column, 9 in total. In every
        /// entry, Boxes equals the number of box cells, and Banner is true exactly when a banner
        /// cell is present. Box numbers follow posting order, not grid position: in layout06, box 1
        /// sits in column 2 because the banner takes column 1. Ids must stay distinct, because Find
        /// returns the first match.
        /// </summary>
        public static readonly IReadOnlyList<HomeLayout> All = new List<HomeLayout> {
            new (
                Id: "layout01",
                Name: "Destaque + 2 colunas",
                EditorName: "1 Column, 3 Stacked, 3 stacked",
                Summary: "One large featured box on the left and two columns of 3 stacked posts.",
                Boxes: 7,
                Banner: false,
                Cells: new[] { Box( 1, 1, 1, 1, 3 ), Box( 2, 2, 1 ), Box( 3, 2, 2 ), Box( 4, 2, 3 ), Box( 5, 3, 1 ), Box( 6, 3, 2 ), Box( 7, 3, 3 ) },
                Structure: new[] { "Left column: box 1 (featured, full height)", "Middle column: boxes 2, 3 and 4 stacked", "Right column: boxes 5, 6 and 7 stacked" },
                BestFor: "Portal/magazine home with lots of recent content: one strong headline and plenty of support. It is the densest layout and makes the site feel alive.",
                Consider: "Needs at least 7 published posts in the editorial; with fewer, boxes stay empty."
            ),
            new (
                Id: "layout02",
                Name: "Destaque largo + coluna",
                EditorName: "2 Columns, 3 Stacked",
                Summary: "Wide featured box (2/3 of the width) and a column of 3 stacked posts on the right.",
                Boxes: 4,
                Banner: false,
                Cells: new[] { Box( 1, 1, 1, 2, 3 ), Box( 2, 3, 1 ), Box( 3, 3, 2 ), Box( 4, 3, 3 ) },
                Structure: new[] { "Left (2/3 of the width): box 1 (wide featured)", "Right: boxes 2, 3 and 4 stacked" },
                BestFor: "Blogs and stores with few posts: highlights one main story with a large image and keeps 3 secondary ones.",
                Consider: "Only 4 posts: good for small editorials or when a clean look is wanted."
            ),
            new (
                Id: "layout03",
                Name: "Destaque + coluna + banner",
                EditorName: "1 Column, 3 Stacked, Banner",
                Summary: "Featured box on the left, 3 stacked posts in the middle and a banner (advertising) on the right.",
                Boxes: 4,
                Banner: true,
                Cells: new[] { Box( 1, 1, 1, 1, 3 ), Box( 2, 2, 1 ), Box( 3, 2, 2 ), Box( 4, 2, 3 ), Banner( 3, 1, 1, 3 ) },
                Structure: new[] { "Left: box 1 (featured, full height)", "Middle: boxes 2, 3 and 4 stacked", "Right: banner (does not receive a post)" },
                BestFor: "When there is a campaign, partner or advertising to show next to the content.",
                Consider: "The banner is configured on the block (script/HTML) in the manager; without content there the area stays empty."
            ),
            new (
                Id: "layout04",
                Name: "Grade 3x3",
                EditorName: "3 Stacked, 3 Stacked, 3 Stacked",
                Summary: "Uniform grid of 3 columns with 3 stacked posts each, no featured box.",
                Boxes: 9,
                Banner: false,
                Cells: new[] { Box( 1, 1, 1 ), Box( 2, 1, 2 ), Box( 3, 1, 3 ), Box( 4, 2, 1 ), Box( 5, 2, 2 ), Box( 6, 2, 3 ), Box( 7, 3, 1 ), Box( 8, 3, 2 ), Box( 9, 3, 3 ) },
                Structure: new[] { "Column 1: boxes 1, 2 and 3", "Column 2: boxes 4, 5 and 6", "Column 3: boxes 7, 8 and 9" },
                BestFor: "Editorial lists without hierarchy (guides, collections, most read, recipes, products in content): all posts have the same weight.",
                Consider: "Needs 9 posts; it is the layout with the most boxes and the only one without a featured box."
            ),
            new (
                Id: "layout05",
                Name: "Coluna + banner + destaque",
                EditorName: "3 Stacked, Banner, 1 Column",
                Summary: "3 stacked posts on the left, a banner in the middle and a featured box on the right.",
                Boxes: 4,
                Banner: true,
                Cells: new[] { Box( 1, 1, 1 ), Box( 2, 1, 2 ), Box( 3, 1, 3 ), Banner( 2, 1, 1, 3 ), Box( 4, 3, 1, 1, 3 ) },
                Structure: new[] { "Left: boxes 1, 2 and 3 stacked", "Middle: banner (does not receive a post)", "Right: box 4 (featured, full height)" },
                BestFor: "Banner in the middle, between the news and the featured story; box 4 is the focal point.",
                Consider: "The featured box is box 4 (not 1): order the posts with that in mind."
            ),
            new (
                Id: "layout06",
                Name: "Banner + coluna + destaque",
                EditorName: "Banner, 3 Stacked, 1 Column",
                Summary: "Banner on the left, 3 stacked posts in the middle and a featured box on the right.",
                Boxes: 4,
                Banner: true,
                Cells: new[] { Banner( 1, 1, 1, 3 ), Box( 1, 2, 1 ), Box( 2, 2, 2 ), Box( 3, 2, 3 ), Box( 4, 3, 1, 1, 3 ) },
                Structure: new[] { "Left: banner (does not receive a post)", "Middle: boxes 1, 2 and 3 stacked", "Right: box 4 (featured, full height)" },
                BestFor: "Banner opening the row, followed by the news and a featured box on the right.",
                Consider: "The featured box is box 4; the banner is configured on the block in the manager."
            )
        };

        /// <summary>
        /// Returns null for a null, empty or whitespace id, and for an id that matches no entry.
        /// Otherwise it trims surrounding whitespace and compares ordinally, ignoring case, so "
        /// LAYOUT03 " finds layout03.
        /// </summary>
        public static HomeLayout Find( string id ) {
            // Also keeps the id.Trim() call below from running on a null id.
            if( string.IsNullOrWhiteSpace( id ) ) {
                return null;
            }
            // Scans All in list order and stops at the first entry whose Id matches.
            return All.FirstOrDefault( l => string.Equals( l.Id, id.Trim(), StringComparison.OrdinalIgnoreCase ) );
        }

        /// <summary>
        /// Maps any accepted spelling of an id to the catalogue's own casing, so "Layout01 "
        /// becomes "layout01". It yields null whenever Find does, letting callers treat null as an
        /// unknown layout.
        /// </summary>
        public static string Normalize( string id ) {
            return Find( id )?.Id;
        }
    }
}
