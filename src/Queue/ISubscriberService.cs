/*
 * Contract for sending SMS captcha messages through a queue, taking a QueueSMSCaptchaDto.
 */
using System.Collections.Generic;
using ZALRIRO.System.Model;

namespace ZALRIRO.System.Hostd.Queue
{
    public interface ISubscriberService
    {
        /// <summary>
        /// 队列发送验证码
        /// </summary>
        /// <param name="captcha">验证码信息</param>
        void QueueSMSCaptcha(QueueSMSCaptchaDto captcha);
    }
}
