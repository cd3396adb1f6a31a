/*
 * Tests the board's rules on small hand-built boards rather than through the game. Board writes
 * text rows into a freshly initialised Field, Rows prints the lowest rows back in the same text
 * form, and Cells turns boxes into sorted "row,col:type" strings so that the order of a result
 * does not matter. Each test calls one Field operation (falling, erasing groups, moving, or
 * erasing the top row) and compares the board before and after.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>
/// The rules of the board.
/// </summary>
public class FieldTests
{
    // Rows are given top row first; '.' is an empty cell, a digit a box's type.
    static Field Board(params string[] rows)
    {
        var field = new Field();
        field.Init();
        for (int i = 0; i < rows.Length; i++)
        {
            for (int col = 0; col < rows[i].Length; col++)
                field[rows.Length - 1 - i, col] = rows[i][col] == '.' ? -1 : rows[i][col] - '0';
        }
        return field;
    }

    /// <summary>
    /// Rows counts down from row count-1 to 0, so the output reads top row first and can be
    /// compared with the strings given to Board.
    /// </summary>
    static string Rows(Field field, int count) =>
        string.Join("/", Enumerable.Range(0, count).Reverse().Select(row => string.Concat(Enumerable.Range(0, Field.N_COLS).Select(col => field[row, col] == -1 ? "." : field[row, col].ToString()))));

    static string Cells(IEnumerable<Box> boxes) => string.Join(" ", boxes.Select(b => b.Row + "," + b.Col + ":" + b.Type).OrderBy(s => s));

    [Fact]
    public void BoxesFallToTheLowestFreeCellFromTheBottomUp()
    {
        var field = Board("3......", "2.4....", "......1", ".......");
        var falls = field.FallBoxes();
        // Each key is the cell a box left and each value is the box in its new cell. Falls are
        // listed column by column, and within a column the lower box lands first: 2,0 reaches row
        // 0 before 3,0 settles on it at row 1.
        Assert.Equal(new[] { "2,0->0,0:2", "3,0->1,0:3", "2,2->0,2:4", "1,6->0,6:1" },
            falls.Select(f => f.Key.Row + "," + f.Key.Col + "->" + f.Value.Row + "," + f.Value.Col + ":" + f.Value.Type));
        Assert.Equal("......./......./3....../2.4...1", Rows(field, 4));
        // On a board that has already settled, a second call finds nothing to move.
        Assert.Empty(field.FallBoxes());
    }

    [Fact]
    public void LinesOfThreeOrMoreAreErasedAndPairsStay()
    {
        var field = Board("5......", "5......", "5.11...", "0000.22");
        var groups = field.EraseGroups();
        // The four 0s in row 0 and the three 5s in column 0 are separate groups, while the pairs
        // of 1s and 2s are kept, so 4 boxes remain.
        Assert.Equal(new[] { "0,0:0 0,1:0 0,2:0 0,3:0", "1,0:5 2,0:5 3,0:5" }, groups.Select(Cells).OrderBy(s => s));
        Assert.Equal("......./......./..11.../.....22", Rows(field, 4));
        Assert.Equal(4, field.NumBoxes());
    }

    [Fact]
    public void RunsThatShareABoxAreOneGroup()
    {
        var field = Board("..3....", "..3....", "3333...", "1.3....");
        var groups = field.EraseGroups();
        // The row of four 3s and the column of four 3s cross at 1,2, so all seven cells form one
        // group and only the 1 at 0,0 is left.
        Assert.Equal("0,2:3 1,0:3 1,1:3 1,2:3 1,3:3 2,2:3 3,2:3", Cells(Assert.Single(groups)));
        Assert.Equal(1, field.NumBoxes());
    }

    [Fact]
    public void MoveSwapsNeighboursWithinTheBoard()
    {
        var field = Board("1.....2");
        // A step past the right edge or below row 0 is refused. Move does not drop the box: the 1
        // moved up to row 1 stays there over an empty cell.
        Assert.False(field.Move(0, 6, 0, 1));
        Assert.False(field.Move(0, 0, -1, 0));
        Assert.True(field.Move(0, 0, 1, 0));
        Assert.True(field.Move(0, 6, 0, -1));
        Assert.Equal("1....../.....2.", Rows(field, 2));
    }

    [Fact]
    public void EraseTopEmptiesTheTopRowOnly()
    {
        var field = Board("4.5....", "1111111", ".......", ".......", ".......", ".......", ".......", ".......", ".......");
        // With nine rows the top is row 8, and only its 4 and 5 are taken; the seven 1s just below
        // stay.
        Assert.Equal("8,0:4 8,2:5", Cells(field.EraseTop()));
        Assert.Equal(7, field.NumBoxes());
    }
}
