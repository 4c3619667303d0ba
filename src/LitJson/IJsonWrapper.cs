namespace LitJson {

	/// <summary>
	/// A value filled while reading JSON; WrapperFactory creates one.
	/// </summary>
	public interface IJsonWrapper {
	}

}
