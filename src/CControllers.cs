/*
 * The controllers of the context, one per kind of data.
 */
namespace TWS_Context
{
    /// <summary>
    /// Creates one instance of each of the four controllers with the holder and hands out those
    /// same instances through read-only properties; CContext keeps a single static holder, so its
    /// callers share them.
    /// </summary>
    public class CControllers
    {
        #region Members

        /// <summary>
        /// The fields are readonly, so each property returns the same object on every read for this
        /// holder's life.
        /// </summary>
        private readonly CParametersController _parameters = new CParametersController();
        private readonly CDialingPlanController _dialingPlan = new CDialingPlanController();
        private readonly CContactsController _contacts = new CContactsController();
        private readonly CMediaFilesController _mediaFiles = new CMediaFilesController();

        #endregion

        #region Properties

        public CParametersController Parameters
        {
            get { return _parameters; }
        }

        public CDialingPlanController DialingPlan
        {
            get { return _dialingPlan; }
        }

        public CContactsController Contacts
        {
            get { return _contacts; }
        }

        public CMediaFilesController MediaFiles
        {
            get { return _mediaFiles; }
        }

        #endregion
    }
}
