/*
 * Declares five internal named conditions, InArray through Value, for LitJson.
 */
namespace LitJson {

	internal enum Condition {
		InArray,
		InObject,
		NotAProperty,
		Property,
		Value
	}

}
