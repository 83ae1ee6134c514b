namespace ValteMex.SEUM.Common.Actions
{
	/// <summary>
	/// Dummy action that is not doing anything, used to test behavior
	/// </summary>
	public class ActionDummy: ActionBase
	{

		/// <summary>
		/// Uses ActionType.Dummy, which lets visitors and tests recognise this action without side
		/// effects.
		/// </summary>
		public ActionDummy()
			:base(ActionType.Dummy)
		{
		}

		/// <summary>
		/// Chains to the parameterless constructor so the action type is always set before Text.
		/// </summary>
		public ActionDummy(string text)
			: this()
		{
			Text = text;
		}
		/// <summary>
		/// Gets or sets nonsense text.
		/// </summary>
		/// <value>The text.</value>
		public string Text { get; set; }

		public override string ToString()
		{
			return string.Format("{0}: {1}", base.ToString(), Text);
		}

		public override string Description
		{
			get 
			{
				return string.Format("Dummy action: {0}", Text);
			}
		}

		/// <summary>
		/// Invokes automation process that executes specific action
		/// </summary>
		/// <param name="visitor"></param>
		public override void Accept(IActionVisitor visitor)
		{
			visitor.Visit(this);
		}
	}
}
