using System.Net.Http;
using System.Net.Sockets;
using System.Web;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using UMS.Common;
using Microsoft.AspNetCore.Authorization;
using System.Security.Policy;
using System.Security.Claims;

using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Security.Cryptography;
using SMSGatewayServer.Controllers;
using Microsoft.AspNetCore.Components.Forms;

using System.Xml.Serialization;
using SMSGatewayServer.Pages.Account;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

namespace SMSGatewayServer.Pages.IniFile
{
    [Authorize]
    public partial class IniFileData : IniFileModel
    {
       
    }
}
