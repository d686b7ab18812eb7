/*
 * Exposes SIP client commands as REST endpoints under api/v1 and forwards each one to a delegate
 * on Program.synContext. Execute wraps the request value in a SIPAPIResult, runs the command
 * synchronously on it and returns the response the command stored there. Call, answer and bye pass
 * only one field of the posted body. testinvite returns its string directly, without Execute.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using SipekPhoneSrv.Models;

namespace SipekPhoneSrv.Controllers
{
    /* Команды SIP-клиента через REST API */
    [Route("api/v1")]
    public class SIPController : Controller
    {
        [HttpPost("register")]
        public SIPAPIResponse Register([FromBody] InputParams inputParams) => Execute(Program.synContext._Register, inputParams);

        [HttpPost("unregister")]
        public SIPAPIResponse UnRegister() => Execute(Program.synContext._unRegister, null);

        /// <summary>
        /// A missing body passes null to the command rather than failing here.
        /// </summary>
        [HttpPost("call")]
        public SIPAPIResponse Call([FromBody] SIPCall call) => Execute(Program.synContext._Call, call?.CallingNumber);

        [HttpPost("answer")]
        public SIPAPIResponse Answer([FromBody] SIPCall call) => Execute(Program.synContext._CallAnswer, call?.SessionId);

        [HttpPost("bye")]
        public SIPAPIResponse Bye([FromBody] SIPCall call) => Execute(Program.synContext._CallBye, call?.SessionId);

        [HttpPost("transfer")]
        public SIPAPIResponse Transfer([FromBody] InputParams inputParams) => Execute(Program.synContext._CallTransfer, inputParams);

        [HttpGet("testinvite")]
        public string TestInvite() => Program.synContext.testinvite();

        /* запрос оборачивается в SIPAPIResult, команда заполняет ответ */
        private static SIPAPIResponse Execute(Action<object> command, object reguest)
        {
            var result = new SIPAPIResult { reguest = reguest };
            command(result);
            return result.response;
        }
    }
}
