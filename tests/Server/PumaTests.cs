using System;
using System.Net;
using Xunit;

namespace Jalmevik.Tests.Server
{
	public class PumaTests
	{
		[Fact]
		public void PumaRefusesCommandsUntilItsDatabaseIsUpThenAnswersGetServiceStatus()
		{
			using (var puma = new PumaHost())
			{
				var cnn = puma.Connection();
				// refused with its reason once the service has read its settings (until then the
				// token's check refuses with an empty message: a bare 500)
				puma.Poll(cnn, () => cnn.ErrorMessage.Length > 0 && !(cnn.ex is WebException) && !cnn.ErrorMessage.StartsWith("500 "));
				Assert.Equal(0, cnn.IsCompleted);
				Assert.Equal("数据库服务器未连接！", cnn.ErrorMessage);

				puma.StartDatabase();
				string reply = puma.Poll(cnn, () => cnn.IsCompleted == 1);
				Assert.True(cnn.IsCompleted == 1, cnn.ErrorMessage);
				Assert.True(DateTime.Now - DateTime.Parse(reply) < TimeSpan.FromMinutes(1), reply);
			}
		}
	}
}
