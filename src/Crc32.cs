/*
 * Exposes Force.Crc32's CRC-32 algorithm, unchanged, under the local name Crc32.
 */
namespace HABGSync
{
    class Crc32 : Force.Crc32.Crc32Algorithm
    {
    }
}
