namespace ChartDirector.Internal
{
    /// <summary>
    /// The Unicode bidirectional classes that the text layout tells apart. Every class it does not
    /// name (white space, other neutrals, boundary neutrals, explicit embeddings) is a.
    /// MarkupParser also uses a, b and c as the text direction: automatic, left to right and right
    /// to left.
    /// </summary>
    internal enum BidiClass
    {
        /// <summary>Neutral (ON, WS, B, S, BN and the explicit formatting classes).</summary>
        a,

        /// <summary>Left to right (L).</summary>
        b,

        /// <summary>Right to left (R).</summary>
        c,

        /// <summary>Right to left Arabic (AL).</summary>
        d,

        /// <summary>Non-spacing mark (NSM).</summary>
        e,

        /// <summary>European number (EN).</summary>
        f,

        /// <summary>Arabic number (AN).</summary>
        g,

        /// <summary>European number separator (ES).</summary>
        h,

        /// <summary>European number terminator (ET).</summary>
        i,

        /// <summary>Common number separator (CS).</summary>
        j
    }
}
