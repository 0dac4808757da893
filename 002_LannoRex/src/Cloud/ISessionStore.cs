namespace LannoRex.Cloud
{
    /// <summary>Where the signed-in session is kept between runs.</summary>
    public interface ISessionStore
    {
        /// <summary>
        /// Keeps the session so it can be restored on the next run.
        /// </summary>
        void Save(SessionSnapshot snapshot);

        /// <summary>
        /// Removes the kept session, for sign-out.
        /// </summary>
        void Delete();
    }
}
