/*
 * Names four data kinds: unknown, text, JSON and binary.
 */
namespace g
{
    public enum datatype
    {
        unknown, text, json, blob
    }
}
