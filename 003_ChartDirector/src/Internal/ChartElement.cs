/*
 * Each element takes a stamp from ArrayUtil.NewId when it is built. DrawWithLink passes that stamp
 * to the canvas when there is no link. With a link, it adds a wrapper element to the canvas defs
 * and passes the wrapper's new id instead; the wrapper points back to the stamp and carries the
 * link.
 */
namespace ChartDirector.Internal
{
    internal abstract class ChartElement
    {

        private long creationStamp;

        internal ChartElement()
        {

            creationStamp = ArrayUtil.NewId();
        }


        internal long GetCreationStamp()
        {
            return creationStamp;
        }

        internal virtual string GetLinkTarget(SvgCanvas sink)
        {
            return null;
        }

        internal void DrawWithLink(SvgCanvas sink, MarkupWriter writer, long hint, string link, string wrapperTag, string linkAttribute)
        {
            long ft = GetCreationStamp();
            if (link != null)
            {
                ft = ArrayUtil.NewId();
                MarkupWriter id = new MarkupWriter();
                // For example, with new id 9 and stamp 4, the wrapper gets id='b9',
                // xlink:href='#b4' and the link attribute.
                id.OpenElementWithId(wrapperTag, ft).WriteReference(GetCreationStamp()).WriteAttribute(linkAttribute, link);
                sink.AddDefs(id);
            }

            sink.WriteFillOrStroke(writer, hint, ft);
        }

        internal abstract void Draw(SvgCanvas sink, MarkupWriter writer, long hint, string link);
    }
}
