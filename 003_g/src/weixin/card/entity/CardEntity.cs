/*
 * Code display types and field name types for card entities; val2str writes enum properties by
 * member name, so these names are the values sent.
 */
namespace g.weixin.card.entity
{
    public enum wxcodetype
    {
        CODE_TYPE_TEXT, CODE_TYPE_BARCODE, CODE_TYPE_QRCODE, CODE_TYPE_ONLY_QRCODE, CODE_TYPE_ONLY_BARCODE, CODE_TYPE_NONE
    }
    public enum wxnametype
    {
        FIELD_NAME_TYPE_LEVEL, FIELD_NAME_TYPE_COUPON, FIELD_NAME_TYPE_STAMP, FIELD_NAME_TYPE_DISCOUNT,
        FIELD_NAME_TYPE_ACHIEVEMEN, FIELD_NAME_TYPE_MILEAGE, FIELD_NAME_TYPE_SET_POINTS, FIELD_NAME_TYPE_TIMS
    }
}
