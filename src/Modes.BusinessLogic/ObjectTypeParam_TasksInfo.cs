/*
 * Holds six independent boolean flags, each behind a plain get/set property with no checks or side
 * effects; a default instance has every flag false.
 */
namespace Modes.BusinessLogic
{
    /// <summary>
    /// Being a struct, it is copied on assignment, so setting a flag through a copy leaves the
    /// original unchanged.
    /// </summary>
    internal struct ObjectTypeParam_TasksInfo
    {
        private bool _isVsvgo;
        private bool _isRsv;
        private bool _isOu;
        /// <summary>
        /// The Back fields mirror the three above, one each.
        /// </summary>
        private bool _isBackVsvgo;
        private bool _isBackRsv;
        private bool _isBackOu;

        public bool isVsvgo
        {
            get { return _isVsvgo; }
            set { _isVsvgo = value; }
        }

        public bool isRsv
        {
            get { return _isRsv; }
            set { _isRsv = value; }
        }

        public bool isOu
        {
            get { return _isOu; }
            set { _isOu = value; }
        }

        public bool isBackVsvgo
        {
            get { return _isBackVsvgo; }
            set { _isBackVsvgo = value; }
        }

        public bool isBackRsv
        {
            get { return _isBackRsv; }
            set { _isBackRsv = value; }
        }

        public bool isBackOu
        {
            get { return _isBackOu; }
            set { _isBackOu = value; }
        }
    }
}
