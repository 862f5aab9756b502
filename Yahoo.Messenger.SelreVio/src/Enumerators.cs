namespace Yahoo.Messenger.SelreVio
{
    //---------------------------------------------------------------------
    /// <summary>
    /// The state of a voice conversation.
    /// </summary>
    public enum VoiceConversationState
    {
        Disconnected,
        Calling,
        Ringing,
        Connected,
        HangingUp,
        OnHold,
        Error
    }

    //---------------------------------------------------------------------
    /// <summary>
    /// An enum to determine how the control should automatically scroll
    /// when new content is added.
    /// </summary>
    public enum AutoScrollMode
    {
        None,
        OnNewContent,
        OnNewContentIfNotScrolled
    }

    //---------------------------------------------------------------------
    /// <summary>
    /// An enum to determine the Layout behavior for an object.
    /// </summary>
    /// <remarks>
    /// Some views will specify different behaviors.
    /// </remarks>
    public enum LayoutBehavior
    {
        /// <summary>
        /// The object should not apply any 'layout' animation logic.
        /// </summary>
        None,
        /// <summary>
        /// The object should make its position changes smoothly.
        /// </summary>
        Smooth,
        /// <summary>
        /// The object should make its position changes 'bouncy' using an Ease function.
        /// </summary>
        Springy
    }

    //---------------------------------------------------------------------
    /// <summary>
    /// An enum to determine the Loaded behavior for an object.
    /// </summary>
    /// <remarks>
    /// Some views will specify different behaviors.
    /// </remarks>
    public enum LoadedBehavior
    {
        /// <summary>
        /// The object will appear immediately.
        /// </summary>
        None,
        /// <summary>
        /// The object will fade in after loaded.
        /// </summary>
        FadeIn,
        /// <summary>
        /// The object will be revealed from it's transparent parent background.
        /// </summary>
        FadeOut,
        /// <summary>
        /// The object will scale in from a tiny size.
        /// </summary>
        ZoomIn,
        /// <summary>
        /// The object will scale in from a tiny size with spring effect.
        /// </summary>
        ZoomInSpringy,
        /// <summary>
        /// The object will scale in from a tiny size with rotation.
        /// </summary>
        ZoomInRotate,
        /// <summary>
        /// The object will slide in from the left.
        /// </summary>
        SlideInFromLeft,
        /// <summary>
        /// The object will slide in from the top.
        /// </summary>
        SlideInFromTop,
        /// <summary>
        /// The object will slide in from the right.
        /// </summary>
        SlideInFromRight,
        /// <summary>
        /// The object will slide in from the bottom.
        /// </summary>
        SlideInFromBottom,
        /// <summary>
        /// The object will scale in its vertical size.
        /// </summary>
        ScaleInVertically,
        /// <summary>
        /// The object will scale in its horizontal size.
        /// </summary>
        ScaleInHorizontally
    }

    //---------------------------------------------------------------------
    /// <summary>
    /// An enum to determine the Unloaded behavior for an object.
    /// </summary>
    /// <remarks>
    /// Some views will specify different behaviors.
    /// </remarks>
    public enum UnloadedBehavior
    {
        /// <summary>
        /// The object will disappear immediately.
        /// </summary>
        None,
        /// <summary>
        /// The object will fade away before removal.
        /// </summary>
        FadeIn,
        /// <summary>
        /// The object will fade to the transparent parent background.
        /// </summary>
        FadeOut,
        /// <summary>
        /// The object will scale away to a tiny size.
        /// </summary>
        ZoomOut,
        /// <summary>
        /// The object will scale away to a tiny size with rotation.
        /// </summary>
        ZoomOutRotate,
        /// <summary>
        /// The object will slide away to the left.
        /// </summary>
        SlideOutToLeft,
        /// <summary>
        /// The object will slide away to the top.
        /// </summary>
        SlideOutToTop,
        /// <summary>
        /// The object will slide away to the right.
        /// </summary>
        SlideOutToRight,
        /// <summary>
        /// The object will slide away to the bottom.
        /// </summary>
        SlideOutToBottom,
        /// <summary>
        /// The object will scale its vertical size away.
        /// </summary>
        ScaleOutVertically,
        /// <summary>
        /// The object will scale its horizontal size away.
        /// </summary>
        ScaleOutHorizontally
    }

    //---------------------------------------------------------------------
    /// <summary>
    /// An enum to determine the look of a clicked item.
    /// </summary>
    public enum ClickBehavior
    {
        None,
        Jiggle,
        Throb,
        Rotate,
        Snap //move back and forth (photo stays behind)
    }
}
