/*
 * Five markers for an item's place relative to a block: single, start, end, inside, or none.
 */
namespace Janus.MessageHandler
{
    enum BlockTagsType
    {
        SINGLE,
        BLOCKSTART,
        BLOCKEND,
        INBLOCK,
        NONE,
    }
}
