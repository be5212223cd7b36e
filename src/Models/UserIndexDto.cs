/*
 * Adds the result list of users to the parameters it inherits from UserIndexParameters.
 */
using System.Collections.Generic;

namespace Messenger.Models
{
    public class UserIndexDto : UserIndexParameters
    {
        public List<MessengerUserDto> Users { get; set; }
    }


}
