/*
 * Builds a reduced palette of at most maxColors entries, capped at 256, from sample colors, and
 * maps colors to palette indices. AddColor walks an eight-way tree using one bit of each channel
 * per level and sums the channel values and a count in the node it reaches. When the leaves exceed
 * the limit, it collapses nodes from the deepest non-empty list in levels. BuildPalette then
 * numbers the leaves from firstIndex, and FindIndex descends the same way to return that number.
 * Lookups therefore need BuildPalette to run after the last AddColor.
 */
namespace ChartDirector.Internal;

internal class OctreeQuantizer : Surface.IPalette
{
    private int leafCount;

    private int maxColors;

    private int[] palette;

    private int firstIndex;

    private OctreeNode lastNode;

    private int lastIndex;

    private int bestDistance;

    /// <summary>
    /// Deepest level whose nodes may still branch; nodes created below it are leaves, and the value
    /// only decreases.
    /// </summary>
    private int reduceLevel = 7;

    /// <summary>
    /// Per-level lists of branching nodes, newest first; each node's f holds the previous head.
    /// </summary>
    private OctreeNode[] levels = new OctreeNode[8];

    /// <summary>
    /// lastColor and lastNode cache the previous AddColor; lastLookup and lastIndex cache
    /// FindIndex.
    /// </summary>
    private int lastColor = -1;

    private int lastLookup = -1;

    internal OctreeQuantizer(int maxColors, int firstIndex)
    {
        this.maxColors = System.Math.Min(maxColors, 256);
        this.firstIndex = firstIndex;
        this.CreateNode(0);
    }

    private OctreeNode CreateNode(int level)
    {
        bool isLeaf = level > this.reduceLevel;
        OctreeNode node = new OctreeNode(isLeaf);
        if (isLeaf)
        {
            this.leafCount++;
        }
        else
        {
            node.f = this.levels[level];
            this.levels[level] = node;
        }
        return node;
    }

    internal void AddColor(int color)
    {
        if ((color == this.lastColor) && (this.lastNode != null))
        {
            this.lastNode.acx += (color >> 16) & 0xFF;
            this.lastNode.acy += (color >> 8) & 0xFF;
            this.lastNode.c += color & 0xFF;
            this.lastNode.d++;
            return;
        }
        int depth = 0;
        OctreeNode node = this.levels[0];
        OctreeNode[] children;
        while ((children = node.e) != null)
        {
            // Takes one bit of each channel: mask 65793 keeps bit (7-depth) of blue, green and
            // red, and the two shifted ORs fold those bits into bits 0, 1 and 2. At depth 0, pure
            // red 0xFF0000 selects child 4.
            int index = (color >> (7 - depth)) & 65793;
            index |= index >> 7;
            index |= index >> 14;
            index &= 7;
            OctreeNode child = children[index];
            if (child == null)
            {
                child = this.CreateNode(depth + 1);
                children[index] = child;
            }
            node = child;
            depth++;
        }
        node.acx += (color >> 16) & 0xFF;
        node.acy += (color >> 8) & 0xFF;
        node.c += color & 0xFF;
        node.d++;
        // While leaves exceed the limit, it takes the head of the deepest non-empty level list,
        // subtracts what b() returns from leafCount and unlinks that node. The cached node is then
        // dropped.
        if (this.leafCount > this.maxColors)
        {
            while (this.leafCount > this.maxColors)
            {
                OctreeNode reducible;
                while ((reducible = this.levels[this.reduceLevel]) == null)
                {
                    this.reduceLevel--;
                }
                this.leafCount -= reducible.b();
                this.levels[this.reduceLevel] = reducible.f;
            }
            this.lastNode = null;
        }
        else
        {
            this.lastColor = color;
            this.lastNode = node;
        }
    }

    public int FindIndex(int color)
    {
        if (color == this.lastLookup)
        {
            return this.lastIndex;
        }
        int depth = 0;
        OctreeNode node = this.levels[0];
        OctreeNode[] children;
        while ((children = node.e) != null)
        {
            int index = (color >> (7 - depth)) & 65793;
            index |= index >> 7;
            index |= index >> 14;
            index &= 7;
            OctreeNode child = children[index];
            // A missing branch means no matching color was added, so the closest leaf under this
            // node by squared RGB distance is used. 262144 exceeds the largest possible distance,
            // 3 × 255² = 195075, so any leaf beats it.
            if (child == null)
            {
                this.bestDistance = 262144;
                node = this.FindNearest(node, (color >> 16) & 0xFF, (color >> 8) & 0xFF, color & 0xFF, node);
                break;
            }
            node = child;
            depth++;
        }
        this.lastLookup = color;
        // g is assigned in FillPalette, so this is a palette position only once BuildPalette has
        // run.
        this.lastIndex = node.g;
        return this.lastIndex;
    }

    int Surface.IPalette.a(int color)
    {
        return this.FindIndex(color);
    }

    public int FindIndexRgb(int red, int green, int blue)
    {
        return this.FindIndex((red << 16) | (green << 8) | blue);
    }

    private OctreeNode FindNearest(OctreeNode parent, int red, int green, int blue, OctreeNode best)
    {
        for (int n = 0; n < 8; n++)
        {
            OctreeNode child = parent.e[n];
            if (child != null)
            {
                if (child.e != null)
                {
                    best = this.FindNearest(child, red, green, blue, best);
                }
                else
                {
                    int leafColor = child.a();
                    int dr = red - (leafColor >> 16);
                    int dg = green - ((leafColor >> 8) & 0xFF);
                    int db = blue - (leafColor & 0xFF);
                    int distance = dr * dr + dg * dg + db * db;
                    if (distance < this.bestDistance)
                    {
                        this.bestDistance = distance;
                        best = child;
                    }
                }
            }
        }
        return best;
    }

    public int[] BuildPalette()
    {
        // Built once and cached; later AddColor calls do not change it.
        if (this.palette == null)
        {
            this.palette = new int[256];
            this.FillPalette(this.levels[0], this.firstIndex);
        }
        return this.palette;
    }

    int[] Surface.IPalette.CountColors()
    {
        return this.BuildPalette();
    }

    /// <summary>
    /// Slots reserved before firstIndex plus one per leaf.
    /// </summary>
    public int CountColors()
    {
        return this.firstIndex + this.leafCount;
    }

    int Surface.IPalette.BuildPalette()
    {
        return this.CountColors();
    }

    private int FillPalette(OctreeNode node, int index)
    {
        // Leaves get consecutive indices in depth-first child order, and each leaf keeps its index
        // in g.
        if (node.e == null)
        {
            this.palette[index] = node.a();
            node.g = index;
            index++;
        }
        else
        {
            for (int n = 0; n < 8; n++)
            {
                OctreeNode child = node.e[n];
                if (child != null)
                {
                    index = this.FillPalette(child, index);
                }
            }
        }
        return index;
    }
}
