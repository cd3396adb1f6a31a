using System.Collections.Generic;

/// <summary>
/// The game's board of 9 rows by 7 columns, row 0 at the bottom. A cell holds -1 when it is empty,
/// else the type of its box.
/// </summary>
public class Field {
    public const int N_ROWS = 9;
    public const int N_COLS = 7;

    int[,] cells = new int[N_ROWS, N_COLS];

    public static bool InBounds(int row, int col) {
        return row >= 0 && row < N_ROWS && col >= 0 && col < N_COLS;
    }

    public int this[int row, int col] {
        get { return cells[row, col]; }
        set { cells[row, col] = value; }
    }

    public void Init() {
        // A new array reads as type 0, so every cell is emptied.
        for (int row = 0; row < N_ROWS; row++) {
            for (int col = 0; col < N_COLS; col++) {
                cells[row, col] = -1;
            }
        }
    }

    public void Clear() {
        Init();
    }

    public int NumBoxes() {
        int count = 0;
        foreach (int type in cells) {
            if (type != -1) count++;
        }
        return count;
    }

    /// <summary>
    /// Swaps a cell with its neighbour; a box may move into an empty cell. False when either cell
    /// is outside the board.
    /// </summary>
    public bool Move(int row, int col, int drow, int dcol) {
        if (!InBounds(row, col) || !InBounds(row + drow, col + dcol)) {
            return false;
        }
        int temp = cells[row, col];
        cells[row, col] = cells[row + drow, col + dcol];
        cells[row + drow, col + dcol] = temp;
        return true;
    }

    /// <summary>
    /// Drops every box to the lowest free cell of its column and returns each move as (from, to).
    /// A column is listed from the bottom up, so no box lands in a cell that a later pair has yet
    /// to leave.
    /// </summary>
    public List<KeyValuePair<Box, Box>> FallBoxes() {
        var falls = new List<KeyValuePair<Box, Box>>();
        for (int col = 0; col < N_COLS; col++) {
            int free = 0;
            for (int row = 0; row < N_ROWS; row++) {
                int type = cells[row, col];
                if (type == -1) continue;
                if (row != free) {
                    falls.Add(new KeyValuePair<Box, Box>(new Box { Row = row, Col = col, Type = type }, new Box { Row = free, Col = col, Type = type }));
                    cells[free, col] = type;
                    cells[row, col] = -1;
                }
                free++;
            }
        }
        return falls;
    }

    /// <summary>
    /// Empties every horizontal and vertical line of 3 or more boxes of one type and returns them
    /// as groups. Lines that share a box form one group, so no box is in two groups.
    /// </summary>
    public List<List<Box>> EraseGroups() {
        var runs = new List<HashSet<int>>();
        for (int row = 0; row < N_ROWS; row++) {
            for (int col = 0; col < N_COLS; col++) {
                AddRun(runs, row, col, 0, 1);
                AddRun(runs, row, col, 1, 0);
            }
        }
        for (int i = 0; i < runs.Count; i++) {
            for (int j = runs.Count - 1; j > i; j--) {
                if (runs[i].Overlaps(runs[j])) {
                    runs[i].UnionWith(runs[j]);
                    runs.RemoveAt(j);
                    // The grown group may now touch a run already passed.
                    j = runs.Count;
                }
            }
        }
        var groups = new List<List<Box>>();
        foreach (var run in runs) {
            var group = new List<Box>();
            foreach (int cell in run) {
                int row = cell / N_COLS, col = cell % N_COLS;
                group.Add(new Box { Row = row, Col = col, Type = cells[row, col] });
                cells[row, col] = -1;
            }
            groups.Add(group);
        }
        return groups;
    }

    // Adds the line of one type that starts at (row, col) and runs in (drow, dcol) when it holds
    // 3 or more boxes; cells are numbered row * N_COLS + col.
    void AddRun(List<HashSet<int>> runs, int row, int col, int drow, int dcol) {
        int type = cells[row, col];
        if (type == -1 || (InBounds(row - drow, col - dcol) && cells[row - drow, col - dcol] == type)) {
            return;
        }
        var run = new HashSet<int>();
        for (int r = row, c = col; InBounds(r, c) && cells[r, c] == type; r += drow, c += dcol) {
            run.Add(r * N_COLS + c);
        }
        if (run.Count >= 3) {
            runs.Add(run);
        }
    }

    /// <summary>
    /// Empties the top row and returns the boxes that were in it.
    /// </summary>
    public List<Box> EraseTop() {
        var erased = new List<Box>();
        for (int col = 0; col < N_COLS; col++) {
            if (cells[N_ROWS - 1, col] != -1) {
                erased.Add(new Box { Row = N_ROWS - 1, Col = col, Type = cells[N_ROWS - 1, col] });
                cells[N_ROWS - 1, col] = -1;
            }
        }
        return erased;
    }
}
