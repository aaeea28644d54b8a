/*
 * A party of a call as the switch reports it: its public number. CContact is the party known in
 * the contacts, with its Guid; the far end of a connection is a CContact.
 */
using System;

namespace Telvirex.TWS.GenericClass
{
    [Serializable]
    public class CGenericUser
    {
        #region Members

        public string m_publicUserNumber;

        #endregion
    }

    [Serializable]
    public class CContact : CGenericUser
    {
        #region Constructors

        public CContact()
        {
        }

        public CContact(string guid, string number)
        {
            Guid = guid;
            m_publicUserNumber = number;
        }

        #endregion

        #region Properties

        public string Guid { get; set; }

        #endregion
    }
}
