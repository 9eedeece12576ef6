// Stand-in for UnityEngine.GridLayout and Grid: real rectangle-layout cell math (cellSize, cellGap,
// cellSwizzle) through the grid's transform. Hexagon/isometric layouts are treated as rectangles.

namespace UnityEngine
{
    public class GridLayout : Behaviour
    {
        public enum CellSwizzle { XYZ = 0, XZY = 1, YXZ = 2, YZX = 3, ZXY = 4, ZYX = 5 }

        /// <summary>
        /// These are settable here on GridLayout itself; Unity's GridLayout only reads cellSize,
        /// cellGap and cellSwizzle, and Grid is where they are set.
        /// </summary>
        public virtual Vector3 cellSize { get; set; } = new Vector3(1f, 1f, 0f);
        public virtual Vector3 cellGap { get; set; } = Vector3.zero;
        public virtual CellSwizzle cellSwizzle { get; set; } = CellSwizzle.XYZ;

        /// <summary>Where a cell's centre sits inside the cell, in cell units.</summary>
        public Vector3 GetLayoutCellCenter() => new Vector3(0.5f, 0.5f, 0f);

        public Vector3 CellToLocalInterpolated(Vector3 cellPosition)
        {
            Vector3 step = cellSize + cellGap;
            return Grid.Swizzle(cellSwizzle, Vector3.Scale(cellPosition, step));
        }
        public Vector3 LocalToCellInterpolated(Vector3 localPosition)
        {
            Vector3 p = Grid.InverseSwizzle(cellSwizzle, localPosition), step = cellSize + cellGap;
            return new Vector3(Div(p.x, step.x), Div(p.y, step.y), Div(p.z, step.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3Int LocalToCell(Vector3 localPosition) => Vector3Int.FloorToInt(LocalToCellInterpolated(localPosition));
        public Vector3Int WorldToCell(Vector3 worldPosition) => LocalToCell(WorldToLocal(worldPosition));
        public Vector3 LocalToWorld(Vector3 localPosition) => transform.TransformPoint(localPosition);
        public Vector3 WorldToLocal(Vector3 worldPosition) => transform.InverseTransformPoint(worldPosition);
        public Vector3 GetCellCenterLocal(Vector3Int position) => CellToLocalInterpolated((Vector3)position + GetLayoutCellCenter());
        public Vector3 GetCellCenterWorld(Vector3Int position) => LocalToWorld(GetCellCenterLocal(position));
    }

    public sealed class Grid : GridLayout
    {
        // Output component i takes input component s_Perm[swizzle][i].
        static readonly int[][] s_Perm = { new[] { 0, 1, 2 }, new[] { 0, 2, 1 }, new[] { 1, 0, 2 }, new[] { 1, 2, 0 }, new[] { 2, 0, 1 }, new[] { 2, 1, 0 } };

        public static Vector3 Swizzle(CellSwizzle swizzle, Vector3 position)
        {
            int[] p = s_Perm[(int)swizzle];
            return new Vector3(position[p[0]], position[p[1]], position[p[2]]);
        }
        public static Vector3 InverseSwizzle(CellSwizzle swizzle, Vector3 position)
        {
            int[] p = s_Perm[(int)swizzle];
            Vector3 r = Vector3.zero;
            for (int i = 0; i < 3; i++) r[p[i]] = position[i];
            return r;
        }
    }
}
