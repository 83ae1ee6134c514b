/*
 * Represents one authentication step, which either carries a username and password or records that
 * the authentication dialog was cancelled. Both text forms show the username but never the
 * password, and Accept routes the action to a visitor's Visit overload for this type.
 */
using System;
using ValteMex.SEUM.Common.Element;

namespace ValteMex.SEUM.Common.Actions { 
    public class ActionAuthenticate : ActionBase { 
        public ActionAuthenticate() : this(null, null) { }

        public ActionAuthenticate(String username, String password) : base(ActionType.Authenticate) { 
            Username = username;
            Password = password;
        }

        /// <summary>
        /// Chains through the parameterless constructor, so a cancelled action always starts with a
        /// null username and password.
        /// </summary>
        public ActionAuthenticate(Boolean cancel)
            : this() {
            Cancel = cancel;
        }

        public String Username { 
            get; 
            set; 
        }
        
        public String Password { 
            get; 
            set; 
        }
        
        public Boolean Cancel {
            get;
            set;
        }

        public override string ToString(){
            if (!Cancel) {
                // The password is replaced by a fixed run of eight asterisks, so the text reveals
                // neither the password nor its length.
                return String.Format("{0} {1}/********", base.ToString(), Username);
            } else {
                return "Cancelled authentication dialog";
            }
        }
        
        public override String Description {
            get {
                if (!Cancel) {
                    return String.Format("Authenticate user {0}", Username);
                }
                else {
                    return "Cancelled authentication dialog";
                }
            }
        }

        /// <summary>
        /// Double dispatch: overload resolution on this concrete type picks the visitor's matching
        /// Visit method.
        /// </summary>
        public override void Accept(IActionVisitor visitor){
            visitor.Visit(this);
        }
    }
}
