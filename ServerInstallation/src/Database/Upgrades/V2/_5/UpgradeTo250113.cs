/*
 * Step for version 250113: creates FileServerCleanUp with a clustered bigint identity primary key
 * and a path column. When DBUpgrader resets a stored version of 2501113 or more to 250113, this
 * step is skipped and the later steps run.
 */
using System.Data.Odbc;

namespace ServerInstallation.Database.Upgrades.V2._5
{
    internal class UpgradeTo250113 : Upgrader
    {
        public UpgradeTo250113() : base(250113) { }

        public override void PerformUpgrade(OdbcConnection conn, OdbcTransaction trans)
        {
            Executor.Execute((@"
CREATE TABLE [dbo].[FileServerCleanUp](
	[ID] [bigint] IDENTITY(1,1) NOT NULL,
	[Path] [nvarchar](max) NOT NULL,
 CONSTRAINT [PK_FileServerCleanUp] PRIMARY KEY CLUSTERED 
(
	[ID] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]
GO
"), conn, trans);
        }
    }
}
