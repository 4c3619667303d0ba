/*
 * Declares a parameterless public delegate that returns an IJsonWrapper instance.
 */
namespace LitJson {

	public delegate IJsonWrapper WrapperFactory ();

}
