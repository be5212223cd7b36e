/*
 * Holds, as static string properties, the T-SQL that creates the messaging database's stored
 * procedures. Each procedure comes with a script that drops it if it already exists. The drop
 * script of a pair has to run before its create script, because CREATE PROCEDURE fails on a name
 * already in use. Each create script must go as its own batch, since SQL Server requires CREATE
 * PROCEDURE to open one. The procedures cover sending, reading, deleting and syncing messages
 * through MessageAccess rows, group seen tracking, notifications, announcements, calls, entry and
 * exit records, mobile sessions, reactions and surveys. sp_addMess ends by calling
 * sp_getContactMessage, so both must be in place before messages are sent.
 */
using System.Linq;

namespace Messenger.Data
{
    /// <summary>
    /// Has no instance state. Every member is a static read-only property whose expression body
    /// yields a fixed verbatim string, so callers read the text by name and nothing here touches
    /// the database itself. Inside these verbatim strings single quotes and line breaks pass
    /// through unchanged, and only a double quote would need doubling.
    /// </summary>
    class SqlQueries
    {
        /// <summary>
        /// Drops sp_addLogger only when sys.objects holds a procedure (type 'P') with that name, so
        /// it does nothing on a fresh database and is harmless when run twice. Every Exist script
        /// below works the same way and must run before its create script, which CREATE PROCEDURE
        /// would otherwise reject.
        /// </summary>
        public static string AddLoggerSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_addLogger')  
DROP PROCEDURE sp_addLogger  
";
        public static string AddLoggerSP => @"
Create PROCEDURE [dbo].[sp_addLogger]
	-- Add the parameters for the stored procedure here
	@ExceptionMessage nvarchar(4000),
	@ExceptionStackTrace nvarchar(max),
	@Url nvarchar(4000),
	@LogTime datetime,
	@PostedParam nvarchar(max),
	@Username varchar(450),
	@IP nvarchar(100)=null,
	@OS nvarchar(1000)=null,
	@Browser nvarchar(1000)=null,
	@userid char(36)=null
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here

INSERT INTO [dbo].[tblLogger]
           ([ExceptionMessage]
           ,[ExceptionStackTrace]
           ,[Url]
           ,[LogTime]
           ,[PostedParam]
           ,[Username],[ip],os,browser,UserId)
     VALUES
    (
	@ExceptionMessage,
	@ExceptionStackTrace,
	@Url,
	@LogTime,
	@PostedParam,
	@Username,	@IP ,
	@OS ,
	@Browser ,@userid
	)


END
";

        /// <summary>
        /// Between this drop and AddMessSP, any call to sp_addMess fails because the procedure does
        /// not exist, so the two scripts belong together.
        /// </summary>
        public static string AddMessSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_addMess')  
DROP PROCEDURE sp_addMess  

";
        public static string AddMessSP => @"
Create PROCEDURE [dbo].[sp_addMess]
	-- Add the parameters for the stored procedure here
	@userId char(36),
	@toUserId char(36),
	@mess nvarchar(4000),
	@isFile bit=null,
	@replyId int=null,
	@forwardId varchar(4000)=null,
	@editId int=null

AS
BEGIN

/*
	insert into MessageFileHelper (MessegeId,FileUniqueId,Extension,isdeleted)--values(@messId,newid(), @ext)
select top 10 id, newid(),'.'+reverse(left(reverse(body), charindex('.', reverse(body)) - 1)),0
from Message
where IsFile=1
*/
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;
	if(@replyId is null)
		set @replyId=0;
	if(@isFile is null)
		set @isFile=0;
	declare @messId int
	
	if(@editId is not null)
	begin
		update m
			set Body=@mess
			,m.LastChangeDate=getdate()
		from Message m
		join MessageAccess ma on ma.MessageId=m.Id
		where ma.id=@editId
			and IsFile=0 and ma.UserId=@userId
			select @messId=@editId;
	end
	else
	begin
		if(isnull(@forwardId,'')='')
		begin
			insert into Message (Body,UserId,IsDeleted,IsFile)
			values(@mess,@userId,0,@isFile)

			select @messId=cast(SCOPE_IDENTITY() as int)
		
			if(@isFile=1)
			begin
				declare @ext nvarchar(10)=''
				declare @onlyFileName nvarchar(150)=@mess
				if(charindex('||',@onlyFileName)>0)
					select @onlyFileName=left(@onlyFileName,charindex('||',@onlyFileName)-1)
				if(charindex('.',@onlyFileName)>0)
					select @ext='.'+reverse(left(reverse(@onlyFileName), charindex('.', reverse(@onlyFileName)) - 1))
				insert into MessageFileHelper (MessegeId,FileUniqueId,Extension,isdeleted)values(@messId,newid(), @ext,0)
			end

			insert into MessageAccess(MessageId,UserId,ToUser,IsDeleted,ForwardId,IsDevilerd,IsSeen,ReplyId)
			values(@messId,@userId,@toUserId,0,@forwardId,0,0,@replyId)
		
			select @messId=cast(SCOPE_IDENTITY() as int);

		end
		else
		begin
			insert into MessageAccess(MessageId,UserId,ToUser,IsDeleted,ForwardId,IsDevilerd,IsSeen,ReplyId)
			select MessageId,@userId,@toUserId,0,fr.value,0,0,@replyId from MessageAccess
			join (select * from string_split(@forwardId,','))fr on fr.value= MessageAccess.Id
			--where Id in (select * from string_split(@forwardId,','))
			select @messId=cast(SCOPE_IDENTITY() as int);
		end
	end
	declare @isgroup bit=(select top 1 cast(1 as bit) from [Group] where cast(GroupUniqueeId as nvarchar(36))=@toUserId)
	set @isgroup=isnull(@isgroup,0)
	exec sp_getContactMessage @userId,@toUserId,0,1,@isgroup,@messId;
END";
        /// <summary>
        /// Guarded drop for sp_delMessage, run before DelMessageSP.
        /// </summary>
        public static string DelMessageSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_delMessage')  
DROP PROCEDURE sp_delMessage  
";
        public static string DelMessageSP => @"
Create PROCEDURE [dbo].[sp_delMessage]
	-- Add the parameters for the stored procedure here
	@userId char(36),
	@messid varchar(4000)
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;
	--select value as delid from string_split('555,666,999,888,777',',')
    -- Insert statements for procedure here
	if(exists(select 1 from  MessageAccess with(nolock)
		where (MessageAccess.ToUser=@userId or MessageAccess.UserId=@userId) and Id in(select * from string_split(@messid,','))
	))
	begin
		update MessageAccess
			set IsDeleted=1
			,LastChangeDate=getdate()
		where Id in(select * from string_split(@messid,','))and MessageAccess.UserId=@userId

		select top 1 value Id from string_split(@messid,',')
	end
	else
		select 0 Id
END
";

        /// <summary>
        /// Pairs with GetAccountsSP further down, not with the script that follows it; the pairing
        /// is by procedure name.
        /// </summary>
        public static string GetAccountsSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getAccounts')  
DROP PROCEDURE sp_getAccounts  ";

        /// <summary>
        /// Guarded drop for sp_getProfileData, run before GetProfileDataSP.
        /// </summary>
        public static string GetProfileDataSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getProfileData')  
DROP PROCEDURE sp_getProfileData  
";

        public static string GetProfileDataSP => @"

Create PROCEDURE [dbo].[sp_getProfileData] 
	-- Add the parameters for the stored procedure here
	@userId varchar(36),
	@contactId varchar(36),
	@minimumId int=0,
	@messAccId int=null,
	@isGroup bit=null
AS
BEGIN
--select id ,username from aspnetusers
--sp_getProfileData 'aeff3ad4-e986-4e65-8aa7-18c45742923a','00000000-0000-0000-0000-000000000000'
	/*
select id ,username from aspnetusers
sp_getProfileData 'aeff3ad4-e986-4e65-8aa7-18c45742923a','b9ca8708-8d95-4027-b7c9-6cba138ccbda'
sp_getProfileData 'aeff3ad4-e986-4e65-8aa7-18c45742923a','be7ec882-78de-4e3b-8ddd-bc46a4280fee'
	select * from MessageAccess
	where id=12227 or id=4218 or  id=12229 

*/
	set @minimumId=isnull(@minimumId,0)

	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	
		select 
		(case 
		when isnull(MessageAccess.ReplyId,0)<>0 then 
			SUBSTRING(reply.Body,1,20)+ (case when len(reply.Body)>20 then '...' else '' end) + N',;,'
		when MessageAccess.ForwardId is not null then 
			N'FF>>'+(select username from aspnetusers aspu with(nolock) where aspu.id=Message.UserId)+N'>> ,;,' else '' end
		+case when [Message].IsFile=1 then cast(mfh.FileUniqueId as nvarchar(36))+mfh.Extension else [Message].Body end
		) Body,
		lower(case when [Message].IsFile=1 then cast(mfh.FileUniqueId as nvarchar(36))+mfh.Extension else [Message].Body end) LowerBody,
		[Message].IsFile,
		cast(case when @userId=MessageAccess.UserId then 1 else 0 end as bit) IsReciver,
		MessageAccess.CreatedDate,
		MessageAccess.Id ,
		cast(case when @userId=MessageAccess.ToUser then null else MessageAccess.IsSeen end as bit) IsSeen,
		cast(case when @userId=MessageAccess.ToUser then null else MessageAccess.IsDevilerd end as bit) IsDevilerd,
		MessageAccess.ForwardId,MessageAccess.ReplyId
	from  MessageAccess with(nolock)
	join [Message] with(nolock) on [Message].id=MessageAccess.MessageId and MessageAccess.IsDeleted=0
	left join MessageFileHelper mfh with(nolock) on mfh.MessegeId=[Message].Id 			--	insert into MessageFileHelper (MessegeId,FileUniqueId,Extension)values(@messId,newid(), @ext)
	left join MessageAccess replyAccess with(nolock) on replyAccess.Id=MessageAccess.ReplyId
	left join Message reply with(nolock) on reply.id=replyAccess.MessageId
	where (
				(@isGroup=0 and((MessageAccess.UserId=@userId and MessageAccess.ToUser=@contactId) or 
				(MessageAccess.ToUser=@userId and MessageAccess.UserId=@contactId)))
		  or 
				(@isGroup=1 and MessageAccess.ToUser=@contactId)
		  )
		  and (@messAccId is null or @messAccId=MessageAccess.Id)
		  and (@minimumId=0 or MessageAccess.id<@minimumId)
		  and [Message].IsFile=1
	order by MessageAccess.Id desc

END

";

        public static string GetAccountsSP => @"
Create PROCEDURE [dbo].[sp_getAccounts]
	-- Add the parameters for the stored procedure here
	@searchKey nvarchar(200),@userid char(36)
AS
BEGIN
--exec [dbo].[sp_getAccounts] N'first.user',''
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here

	Select 
		cast(UserName as nvarchar(200))UserName,
		cast(ProfilePic as nvarchar(200))ProfilePic,
		cast(CompanyTitle as nvarchar(200))CompanyTitle,
		cast(Position as nvarchar(200))Position,
		cast([Status] as tinyint)[Status],
		cast(userId as varchar(36))userId
	from(
		Select 
			UserName,
			isnull(AspNetUsers.FirstName,'')+' ' +isnull(AspNetUsers.LastName,'') ContactName,
			AspNetUsers.ProfilePic,
			Company.Title CompanyTitle,
			AspNetUsers.Position Position,
			AspNetUsers.Status,
			AspNetUsers.Id userId
		from AspNetUsers with(nolock)
		left join Company with(nolock) on AspNetUsers.CompanyId=Company.Id
		where UserName like '%'+@searchKey+'%' or AspNetUsers.Id = @searchKey or isnull(AspNetUsers.FirstName,'')+' ' +isnull(AspNetUsers.LastName,'') like '%'+@searchKey+'%'
	 
		union 

		Select 
			'' UserName,
			isnull([Group].Title,'') ContactName,
			GroupIcon,
			[Group].GroupBIO CompanyTitle,
			'' Position,
			cast(0 as tinyint) [Status],
			cast(GroupUniqueeId as nvarchar(36)) userId
		from [Group] with(nolock)
		join GroupUser with(nolock) on GroupUser.GroupId=[Group].Id 
		where 
		GroupUser.GroupUserId=@userid and(
		[Group].Title like '%'+@searchKey+'%' or 
		[Group].GroupBIO like '%'+@searchKey+'%' or 
		cast(GroupUniqueeId as nvarchar(36)) = @searchKey)
	)dt
END

";

        /// <summary>
        /// Dropping sp_getContactMessage does not stop sp_addMess from existing, because SQL Server
        /// resolves called procedure names when the caller runs. However, sp_addMess fails at its
        /// last step until GetContactMessageSP is created again.
        /// </summary>
        public static string GetContactMessageSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getContactMessage')  
DROP PROCEDURE sp_getContactMessage  
";
        public static string GetContactMessageSP => @"

create PROCEDURE [dbo].[sp_getContactMessage]
	-- Add the parameters for the stored procedure here
	@userId nvarchar(36),
	@contactId nvarchar(36),
	@minimumId int,
	@topCount int,
	@IsGroup bit=0,
	@messAccId int=null
AS
BEGIN

/*
declare @userid nvarchar(36)=(select id from aspnetusers where email = 'first.user@mail.example')
declare @userid2 nvarchar(36)=(select id from aspnetusers where email = 'second.user@mail.example')
exec [dbo].[sp_getContactMessage]@userId,@userid2,0,100,0

*/
--with thisdata as(select cast(datediff(second,getdate(),DATEADD(second,60,'2024-06-20 01:25'))as nvarchar(50))  test )select * from thisdata
--
--select  case when DATEADD(second,3600,'2024-06-19 22:30')>getdate() then 0 else 1 end
--   select * from aspnetusers
--   [sp_getContactMessage] 'aeff3ad4-e986-4e65-8aa7-18c45742923a','00000000-0000-0000-0000-000000000000',0,40,1,null
--   [sp_getContactMessage] '924171e1-d3bb-4de6-b09b-ed451b5a96f8','00000000-0000-0000-0000-000000000000',0,40,1,null
--   [sp_getContactMessage] 'b9ca8708-8d95-4027-b7c9-6cba138ccbda','54c379d2-17a2-4284-b6c9-68b7101f9d42',0,40
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	--select 'gggg' body,'gggg'  OtherUserId,cast(1 as bit) IsReciver-- from 
	if(@IsGroup=0)
	begin
		declare @nowDate datetime
		select @nowDate=getdate()
		
		update au
		set 
			IsDeleted=cast(case when DATEADD(second,a.DurationInSecond,case when IsSeen=0 then @nowDate else SeenDate end)>@nowDate then 0 else 1 end as bit),
			SeenDate=case when IsSeen=0 then @nowDate else SeenDate end,
			IsSeen=1

		from AnnouncementUser au
		join Announcement a on a.id=au.AnnouncementId
		where --au.IsDeleted=0 and 
		ToUserId=@userId and au.UserId=@contactId;

		with announcementData as(
			select --au.ToUserId,
			'@@@announcementData:'+
			cast(datediff(second,@nowDate,DATEADD(second,DurationInSecond,SeenDate)) as nvarchar(20))+
			':'+MessegeBody Body,
			a.IsFile,
			cast(0 as bit)IsReciver,
			au.CreatedDate,
			ROW_NUMBER()over(order by a.id asc)*-1 Id,
			IsSeen,
			null IsDevilerd,
			null ForwardId,
			null ReplyId
			from Announcement a 
			join AnnouncementUser au on a.Id=au.AnnouncementId and 
			au.IsDeleted=0
			where au.ToUserId=@userId and au.UserId=@contactId
		)

		select * from(select 
			--(case when isnull(MessageAccess.ReplyId,0)<>0 then SUBSTRING(reply.Body,1,20)+ (case when len(reply.Body)>20 then '...' else '' end)+ N',;,'   when MessageAccess.ForwardId is not null then N'Forward >> ,;,' else '' end
			--+[Message].Body) Body,
			(case 
			when isnull(MessageAccess.ReplyId,0)<>0 then 
				SUBSTRING(reply.Body,1,20)+ (case when len(reply.Body)>20 then '...' else '' end) + N',;,'
			when MessageAccess.ForwardId is not null then 
				N'FF>>'+(select FirstName+' '+LastName+',@,'+Id from aspnetusers aspu with(nolock) where aspu.id=Message.UserId)+N'>> ,;,' else '' end
			+
			case when [Message].IsFile=1 then cast(mfh.FileUniqueId as nvarchar(4000))+mfh.Extension +
				(case when charindex('||',[Message].Body)>0 then right([Message].Body,charindex('||',reverse([Message].Body))+1)else '' end)  else [Message].Body end
) Body,

			[Message].IsFile,
			cast(case when @userId=MessageAccess.UserId then 1 else 0 end as bit) IsReciver,
			MessageAccess.CreatedDate,
			MessageAccess.Id ,
			cast(case when @userId=MessageAccess.ToUser then null else MessageAccess.IsSeen end as bit) IsSeen,
			cast(case when @userId=MessageAccess.ToUser then null else MessageAccess.IsDevilerd end as bit) IsDevilerd,
			MessageAccess.ForwardId,MessageAccess.ReplyId
		from  MessageAccess with(nolock)
		join [Message] with(nolock) on [Message].id=MessageAccess.MessageId and MessageAccess.IsDeleted=0
		left join MessageFileHelper mfh with(nolock) on mfh.MessegeId=[Message].Id 			--	insert into MessageFileHelper (MessegeId,FileUniqueId,Extension)values(@messId,newid(), @ext)

		left join MessageAccess replyAccess with(nolock) on replyAccess.Id=MessageAccess.ReplyId
		left join Message reply with(nolock) on reply.id=replyAccess.MessageId
		where ((MessageAccess.UserId=@userId and MessageAccess.ToUser=@contactId) or 
			  (MessageAccess.ToUser=@userId and MessageAccess.UserId=@contactId)) and (@messAccId is null or @messAccId=MessageAccess.Id)
			  and (@minimumId=0 or MessageAccess.id<@minimumId)
		union all select * from announcementData)as dt
		order by dt.CreatedDate desc
		--OFFSET 0 ROWS FETCH NEXT @topCount ROWS ONLY

		update MessageAccess
		set IsDevilerd=1,IsSeen=1
		where  MessageAccess.ToUser=@userId and MessageAccess.UserId=@contactId and (IsDevilerd=0 or IsSeen=0)

	end
	else
	begin
		if(exists(select 1 from GroupUser gu with(nolock)
		join [Group] g on g.id= gu.GroupId
		where @contactId=cast(g.GroupUniqueeId as nvarchar(36)) and @userId=GroupUserId and gu.IsDeleted=0 and g.IsDeleted=0))
		begin
		
			select 
				--(case when isnull(MessageAccess.ReplyId,0)<>0 then SUBSTRING(reply.Body,1,20)+ (case when len(reply.Body)>20 then '...' else '' end)+ N',;,'   when MessageAccess.ForwardId is not null then N'Forward >> ,;,' else '' end
				--+[Message].Body) Body,
				(case 
				when isnull(MessageAccess.ReplyId,0)<>0 then 
					SUBSTRING(reply.Body,1,20)+ (case when len(reply.Body)>20 then '...' else '' end) + N',;,'
				when MessageAccess.ForwardId is not null then 
					N'FF>>'+(select FirstName+' '+LastName+',@,'+Id from aspnetusers aspu with(nolock) where aspu.id=Message.UserId)+N'>> ,;,' else '' end
				-- +[Message].Body) Body,
			+
			case when [Message].IsFile=1 then cast(mfh.FileUniqueId as nvarchar(36))+mfh.Extension else [Message].Body end
) Body,
				[Message].IsFile,
				cast(case when @userId=MessageAccess.UserId then 1 else 0 end as bit) IsReciver,
				MessageAccess.CreatedDate,
				MessageAccess.Id ,
				cast(case when @userId=MessageAccess.ToUser then null else MessageAccess.IsSeen end as bit) IsSeen,
				cast(case when @userId=MessageAccess.ToUser then null else MessageAccess.IsDevilerd end as bit) IsDevilerd,
				MessageAccess.ForwardId,MessageAccess.ReplyId,
				u.FirstName+' '+u.LastName grpContactName,
				u.ProfilePic
			from  MessageAccess with(nolock)
			join [Message] with(nolock) on [Message].id=MessageAccess.MessageId and MessageAccess.IsDeleted=0
			join AspNetUsers u with(nolock) on u.Id=MessageAccess.UserId
		left join MessageFileHelper mfh with(nolock) on mfh.MessegeId=[Message].Id 			--	insert into MessageFileHelper (MessegeId,FileUniqueId,Extension)values(@messId,newid(), @ext)

			left join MessageAccess replyAccess with(nolock) on replyAccess.Id=MessageAccess.ReplyId
			left join Message reply with(nolock) on reply.id=replyAccess.MessageId
			where ( MessageAccess.ToUser=@contactId or MessageAccess.UserId=@contactId) and (@messAccId is null or @messAccId=MessageAccess.Id)
				  and (@minimumId=0 or MessageAccess.id<@minimumId)
			order by MessageAccess.Id desc
			--OFFSET 0 ROWS FETCH NEXT @topCount ROWS ONLY
			
			
			update MessageAccess
			set IsDevilerd=1,IsSeen=1
			where  MessageAccess.UserId<>@userId 
			and MessageAccess.ToUser=@contactId 
			and (IsDevilerd=0 or IsSeen=0)

			declare @now datetime=getdate()

			--insert into GroupUserSeen
			insert into GroupUserSeen(MessegeAccessId,GroupUserId,IsSeen,CreatedDate,IsDeleted,UserId)
  			select ma.Id,@userId,1,@now,0,@userId from MessageAccess ma with(nolock)
			join [group] g  with(nolock) on cast(g.GroupUniqueeId as nvarchar(36))=ma.ToUser and cast(g.GroupUniqueeId as nvarchar(36))=@contactId
			left join GroupUserSeen gus  with(nolock) on gus.MessegeAccessId=ma.id  and gus.GroupUserId=@userId
			where gus.id is null  and ma.UserId<>@userId
			
		end
	end
END
";

        /// <summary>
        /// Guarded drop for sp_getContactsWithLastMessege, run before GetContactsWithLastMessegeSP.
        /// </summary>
        public static string GetContactsWithLastMessegeSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getContactsWithLastMessege')  
DROP PROCEDURE sp_getContactsWithLastMessege  
";

        public static string GetContactsWithLastMessegeSP => @"
Create PROCEDURE [dbo].[sp_getContactsWithLastMessege]
	-- Add the parameters for the stored procedure here
	@userId nvarchar(36)
AS
BEGIN
/*
   exec [sp_getContactsWithLastMessege] '54c379d2-17a2-4284-b6c9-68b7101f9d42'
   exec [sp_getContactsWithLastMessege] 'b9ca8708-8d95-4027-b7c9-6cba138ccbda'
   exec [sp_getContactsWithLastMessege] 'aeff3ad4-e986-4e65-8aa7-18c45742923a'
*/
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;
	update MessageAccess
	set IsDevilerd=1
	where ToUser=@userId;
    -- Insert statements for procedure here
	--select 'gggg' body,'gggg'  OtherUserId,cast(1 as bit) IsReciver-- from 
	/*select [Message].Body,lastMessage.otherUser userId,AspNetUsers.UserName,isnull(AspNetUsers.FirstName,'')+' ' +isnull(AspNetUsers.LastName,'') ContactName,AspNetUsers.ProfilePic,AspNetUsers.Status, IsReciver from 
	(select 
		(case when MessageAccess.UserId=@userId then MessageAccess.ToUser else MessageAccess.UserId end) as otherUser
		,cast(case when MessageAccess.UserId=@userId then 0 else 1 end as bit) as IsReciver
		,max(MessageAccess.id)MessageAccessid from MessageAccess with(nolock)
	where MessageAccess.UserId=@userId or MessageAccess.ToUser=@userId
	group by  MessageAccess.UserId, MessageAccess.ToUser
	)lastMessage
	join MessageAccess with(nolock) on MessageAccess.id=lastMessage.MessageAccessid
	join [Message] with(nolock) on [Message].id=MessageAccess.MessageId
	join AspNetUsers with(nolock) on AspNetUsers.id=lastMessage.otherUser
	*/
	select 
	--*
	[Message].Body,
	AllContact.cntAllMess,
	AllContact.cntNewMess,
	AllContact.otherUser userId,
	AspNetUsers.UserName,
	isnull(AspNetUsers.FirstName,'')+' ' +isnull(AspNetUsers.LastName,'') ContactName,
	AspNetUsers.ProfilePic,
	AspNetUsers.Status,
	minid,
	cast(case when MessageAccess.UserId=@userId then 0 else 1 end as bit) IsReciver
	from 
	(
		select 
		(case when MessageAccess.UserId=@userId then MessageAccess.ToUser else MessageAccess.UserId end)otherUser,
		cast(count(*)as int) cntAllMess,
		sum(case when IsSeen=0 and MessageAccess.ToUser=@userId then 1 end)cntNewMess,
		cast(max(MessageAccess.id)as int)maxid,
		cast(min(MessageAccess.id)as int)minid
		from 
		[Message] with(nolock) 
		join MessageAccess with(nolock)  on [Message].id=MessageAccess.MessageId
		where MessageAccess.UserId=@userId or MessageAccess.ToUser=@userId
		group by case when MessageAccess.UserId=@userId then MessageAccess.ToUser else MessageAccess.UserId end
	)as AllContact 
	join MessageAccess with(nolock)  on maxid=MessageAccess.Id
	join [Message] with(nolock) on MessageAccess.MessageId=[Message].id
	join AspNetUsers with(nolock) on AspNetUsers.id=AllContact.otherUser
	order by maxid desc

END

";

        /// <summary>
        /// Guarded drop for sp_seen_mess, run before Seen_messSP.
        /// </summary>
        public static string Seen_messSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_seen_mess')  
DROP PROCEDURE sp_seen_mess  
";

        public static string Seen_messSP => @"
Create PROCEDURE [dbo].[sp_seen_mess]
	-- Add the parameters for the stored procedure here
	@userId nvarchar(36),
	@contactId nvarchar(36)
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here

	if(exists(select 1 from [group] g where g.GroupUniqueeId=@contactId))
	begin
		update MessageAccess
		set IsDevilerd=1,IsSeen=1
		where  MessageAccess.UserId<>@userId and MessageAccess.ToUser=@contactId
		
		insert into GroupUserSeen (GroupUserId,CreatedDate,IsSeen,MessegeAccessId,UserId,IsDeleted)
		select  @userId,getdate(),1,messageaccess.id,@userId,0 from messageaccess with(nolock)
		left join GroupUserSeen with(nolock) on GroupUserSeen.MessegeAccessId=messageaccess.id and GroupUserSeen.IsSeen=1 and GroupUserSeen.GroupUserId=@userId
		where touser=@contactId and GroupUserSeen.id is null and messageaccess.UserId<>@userId
	end
	else
		update MessageAccess
		set IsDevilerd=1,IsSeen=1
		where  MessageAccess.ToUser=@userId and MessageAccess.UserId=@contactId

	select 1
END

";

        /// <summary>
        /// Guarded drop for sp_setFCMToken, run before SetFCMTokenSP.
        /// </summary>
        public static string SetFCMTokenSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_setFCMToken')  
DROP PROCEDURE sp_setFCMToken  
";

        /// <summary>
        /// Overwrites the user's FCMToken, so each user keeps one token and the latest call wins.
        /// An unknown id updates nothing, and no result set comes back.
        /// </summary>
        public static string SetFCMTokenSP => @"
Create PROCEDURE [dbo].[sp_setFCMToken] 
	-- Add the parameters for the stored procedure here
	@userId nvarchar(36),
	@token nvarchar(300)
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	update AspNetUsers
	set FCMToken=@token
	where id=@userId
END

";

        /// <summary>
        /// Guarded drop for sp_getContactsWithLastMessegeCount, run before
        /// GetContactsWithLastMessegeCountSP.
        /// </summary>
        public static string GetContactsWithLastMessegeCountSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getContactsWithLastMessegeCount')  
DROP PROCEDURE sp_getContactsWithLastMessegeCount  
";

        /// <summary>
        /// Builds the chat list of users and groups, sorted by latest access id. The user half
        /// groups rows by partner as sp_getContactsWithLastMessege does, but without marking
        /// anything delivered. It keeps a partner only when the partner is active and undeleted and
        /// the latest row and its message are undeleted; the IsDeleted filter also drops partners
        /// with no AspNetUsers row. The group half covers groups where the user is an active
        /// member. Its cntNewMess counts others' rows lacking a GroupUserSeen row for the user. A
        /// group without messages gets count 0 and maxid 0, so it sorts last. The outer casts align
        /// both halves for UNION.
        /// </summary>
        public static string GetContactsWithLastMessegeCountSP => @"
Create PROCEDURE [dbo].[sp_getContactsWithLastMessegeCount]
	-- Add the parameters for the stored procedure here
	@userId nvarchar(36)
AS
BEGIN
/*cntAllMess
151
   exec [sp_getContactsWithLastMessegeCount] '54c379d2-17a2-4284-b6c9-68b7101f9d42'
   exec [sp_getContactsWithLastMessegeCount] 'b9ca8708-8d95-4027-b7c9-6cba138ccbda'
   exec [sp_getContactsWithLastMessegeCount] 'aeff3ad4-e986-4e65-8aa7-18c45742923a'
   exec [sp_getContactsWithLastMessegeCount] '924171e1-d3bb-4de6-b09b-ed451b5a96f8'
*/
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

	--update MessageAccess
	--set IsDevilerd=1
	--where ToUser=@userId;

    -- Insert statements for procedure here
	--select 'gggg' body,'gggg'  OtherUserId,cast(1 as bit) IsReciver-- from 
	/*select [Message].Body,lastMessage.otherUser userId,AspNetUsers.UserName,isnull(AspNetUsers.FirstName,'')+' ' +isnull(AspNetUsers.LastName,'')ContactName,AspNetUsers.ProfilePic,AspNetUsers.Status, IsReciver from 
	(select 
		(case when MessageAccess.UserId=@userId then MessageAccess.ToUser else MessageAccess.UserId end) as otherUser
		,cast(case when MessageAccess.UserId=@userId then 0 else 1 end as bit) as IsReciver
		,max(MessageAccess.id)MessageAccessid from MessageAccess with(nolock)
	where MessageAccess.UserId=@userId or MessageAccess.ToUser=@userId
	group by  MessageAccess.UserId, MessageAccess.ToUser
	)lastMessage
	join MessageAccess with(nolock) on MessageAccess.id=lastMessage.MessageAccessid
	join [Message] with(nolock) on [Message].id=MessageAccess.MessageId
	join AspNetUsers with(nolock) on AspNetUsers.id=lastMessage.otherUser
	*/
	select 
	cast(cntAllMess as int)cntAllMess ,
	cast(cntNewMess as int)cntNewMess ,
	cast(userId as varchar(36)) userId,
	cast(CompanyTitle as nvarchar(200)) CompanyTitle,
	cast(Position as nvarchar(200)) Position,
	cast(UserName as nvarchar(200)) UserName,
	cast(ContactName as nvarchar(200)) ContactName,
	cast(ProfilePic as nvarchar(200)) ProfilePic,
	cast([Status] as tinyint)[Status], 
	cast(minid as int)minid ,
	cast(maxid as int)maxid ,
	IsGroup 
	from(
	select 
	--*
	AllContact.cntAllMess,
	AllContact.cntNewMess,
	cast(AllContact.otherUser as varchar(36)) userId,
	cast(Company.Title as varchar(200)) CompanyTitle,
	cast(AspNetUsers.Position as varchar(200)) Position,
	AspNetUsers.UserName ,
	isnull(AspNetUsers.FirstName,'')+' ' +isnull(AspNetUsers.LastName,'') ContactName,
	AspNetUsers.ProfilePic,
	AspNetUsers.Status,
	minid,
	--cast(case when MessageAccess.UserId=@userId then 0 else 1 end as bit) IsReciver,
	maxid,
	cast(0 as bit) IsGroup

	from 
	(
		select 
		(case when MessageAccess.UserId=@userId then MessageAccess.ToUser else MessageAccess.UserId end)otherUser,
		cast(count(*)as int) cntAllMess,
		sum(case when IsSeen=0 and MessageAccess.ToUser=@userId then 1 end)cntNewMess,
		cast(max(MessageAccess.id)as int)maxid,
		cast(min(MessageAccess.id)as int)minid
		from
		[Message] with(nolock) 
		join MessageAccess with(nolock)  on [Message].id=MessageAccess.MessageId
		where MessageAccess.UserId=@userId or MessageAccess.ToUser=@userId
		group by case when MessageAccess.UserId=@userId then MessageAccess.ToUser else MessageAccess.UserId end
	)as AllContact 
	join MessageAccess with(nolock)  on maxid=MessageAccess.Id
	join [Message] with(nolock) on MessageAccess.MessageId=[Message].id
	left join AspNetUsers with(nolock) on AspNetUsers.id=AllContact.otherUser
	left join Company with(nolock) on AspNetUsers.CompanyId=Company.Id
	where AspNetUsers.IsDeleted=0 and AspNetUsers.IsActive=1 and MessageAccess.IsDeleted=0 and Message.IsDeleted=0
	union 
	select 
	count([MessageAccess].Id)cntAllMess,
	cast(sum(case when gus.id is null and MessageAccess.UserId<>@userId then 1 else 0 end) as int)cntNewMess ,
	cast(g.GroupUniqueeId as nvarchar(36)) GroupUniqueeId,
	g.GroupBIO companyTitle,
	'' postition,
	''username,
	g.Title ContactName,
	g.GroupIcon ProfilePic,
	1 [Status],
	isnull(min([MessageAccess].Id),0)minid,
	isnull(max([MessageAccess].Id),0)maxid,
	cast(1 as bit) IsGroup
	from [Group] g with(nolock) 
	join GroupUser gu on  g.id=gu.GroupId and g.IsDeleted=0 and gu.IsDeleted=0 and gu.GroupUserId=@userId
	left join [MessageAccess] on (cast(g.GroupUniqueeId as nvarchar(36))=[MessageAccess].ToUser or cast(g.GroupUniqueeId as nvarchar(36))=[MessageAccess].UserId)
	left join [Message] on [MessageAccess].MessageId=[Message].Id
	left join GroupUserSeen gus on  gus.MessegeAccessId=[MessageAccess].Id and gus.GroupUserId=@userId
	group by g.Title,g.GroupUniqueeId,g.GroupBIO,g.GroupIcon
	)dt
	order by maxid desc

END
";

        /// <summary>
        /// Guarded drop for sp_getContactsWithLastMessegeCountForAdmin, run before its create
        /// script.
        /// </summary>
        public static string GetContactsWithLastMessegeCountForAdminSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getContactsWithLastMessegeCountForAdmin')  
DROP PROCEDURE sp_getContactsWithLastMessegeCountForAdmin
";
        /// <summary>
        /// Gives the same chat list as sp_getContactsWithLastMessegeCount, but its user half
        /// applies no active, deleted or message-deleted filters. It only needs the partner to have
        /// an AspNetUsers row, through an inner join. As a result, deleted partners and
        /// conversations whose last row was deleted still appear. The group half is unchanged: only
        /// groups the given user actively belongs to.
        /// </summary>
        public static string GetContactsWithLastMessegeCountForAdminSP => @"
Create PROCEDURE [dbo].[sp_getContactsWithLastMessegeCountForAdmin]
	-- Add the parameters for the stored procedure here
	@userId nvarchar(36)
AS
BEGIN
/*
   exec [sp_getContactsWithLastMessegeCountForAdmin] '54c379d2-17a2-4284-b6c9-68b7101f9d42'
   exec [sp_getContactsWithLastMessegeCountForAdmin] 'b9ca8708-8d95-4027-b7c9-6cba138ccbda'
   exec [sp_getContactsWithLastMessegeCountForAdmin] 'aeff3ad4-e986-4e65-8aa7-18c45742923a'
*/

	select 
	cast(cntAllMess as int)cntAllMess ,
	cast(cntNewMess as int)cntNewMess ,
	cast(userId as varchar(36)) userId,
	cast(CompanyTitle as nvarchar(200)) CompanyTitle,
	cast(Position as nvarchar(200)) Position,
	cast(UserName as nvarchar(200)) UserName,
	cast(ContactName as nvarchar(200)) ContactName,
	cast(ProfilePic as nvarchar(200)) ProfilePic,
	cast([Status] as tinyint)[Status], 
	cast(minid as int)minid ,
	cast(maxid as int)maxid ,
	IsGroup 
	from(
	select 
	--*
	AllContact.cntAllMess,
	AllContact.cntNewMess,
	AllContact.otherUser userId,
	Company.Title CompanyTitle,
	AspNetUsers.Position Position,
	AspNetUsers.UserName,
	isnull(AspNetUsers.FirstName,'')+' ' +isnull(AspNetUsers.LastName,'') ContactName,
	AspNetUsers.ProfilePic,
	AspNetUsers.Status,
	minid,
	maxid,
	--cast(case when MessageAccess.UserId=@userId then 0 else 1 end as bit) IsReciver,
	cast(0 as bit) IsGroup
	from 
	(
		select 
		(case when MessageAccess.UserId=@userId then MessageAccess.ToUser else MessageAccess.UserId end)otherUser,
		cast(count(*)as int) cntAllMess,
		sum(case when IsSeen=0 and MessageAccess.ToUser=@userId then 1 end)cntNewMess,
		cast(max(MessageAccess.id)as int)maxid,
		cast(min(MessageAccess.id)as int)minid
		from 
		[Message] with(nolock) 
		join MessageAccess with(nolock)  on [Message].id=MessageAccess.MessageId
		where MessageAccess.UserId=@userId or MessageAccess.ToUser=@userId
		group by case when MessageAccess.UserId=@userId then MessageAccess.ToUser else MessageAccess.UserId end
	)as AllContact 
	join MessageAccess with(nolock)  on maxid=MessageAccess.Id
	join [Message] with(nolock) on MessageAccess.MessageId=[Message].id
	join AspNetUsers with(nolock) on AspNetUsers.id=AllContact.otherUser
	left join Company with(nolock) on AspNetUsers.CompanyId=Company.Id
	union 
	select 
	count([MessageAccess].Id)cntAllMess,
	cast(sum(case when gus.id is null and MessageAccess.UserId<>@userId then 1 else 0 end) as int)cntNewMess ,
	cast(g.GroupUniqueeId as nvarchar(36)) userId,
	g.GroupBIO companyTitle,
	'' Position,
	'' UserName,
	g.Title ContactName,
	g.GroupIcon ProfilePic,
	1 [Status],
	isnull(min([MessageAccess].Id),0)minid,
	isnull(max([MessageAccess].Id),0)maxid,
	--cast(case when MessageAccess.UserId=@userId then 0 else 1 end as bit) IsReciver,

	cast(1 as bit) IsGroup
	from [Group] g with(nolock) 
	join GroupUser gu on  g.id=gu.GroupId and g.IsDeleted=0 and gu.IsDeleted=0 and gu.GroupUserId=@userId
	left join [MessageAccess] on (cast(g.GroupUniqueeId as nvarchar(36))=[MessageAccess].ToUser or cast(g.GroupUniqueeId as nvarchar(36))=[MessageAccess].UserId)
	left join [Message] on [MessageAccess].MessageId=[Message].Id
	left join GroupUserSeen gus on  gus.MessegeAccessId=[MessageAccess].Id and gus.GroupUserId=@userId
	group by g.Title,g.GroupUniqueeId,g.GroupBIO,g.GroupIcon
	)dt
	order by maxid desc
END

";

        /// <summary>
        /// Guarded drop for sp_getMaxNotifId, run before GetMaxNotifIdSP.
        /// </summary>
        public static string GetMaxNotifIdSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getMaxNotifId')  
DROP PROCEDURE sp_getMaxNotifId  
";

        /// <summary>
        /// Returns the highest unseen access id addressed to the user, paired with each distinct
        /// unseen non-window notification, then marks those notifications seen; unseen messages
        /// stay unseen. The aggregate dt1 always yields one row, with a null Id when nothing is
        /// unseen. ON 1=1 pairs that row with every notification row, or keeps it alone. The WHERE
        /// drops it only when both sides are empty. Example: max unseen id 120 with two
        /// notifications gives two rows, both with Id 120. No unseen message but one notification
        /// gives one row with Id 0.
        /// </summary>
        public static string GetMaxNotifIdSP => @"
Create  PROCEDURE [dbo].[sp_getMaxNotifId]
	-- Add the parameters for the stored procedure here
	@userId nvarchar(36)
AS
BEGIN
/*
declare @userid varchar(36)=(select top 1 id from aspnetusers where username like 'second.user%')
exec [sp_getMaxNotifId] @userid
*/
		select isnull(dt1.Id,0)Id,dt2.* from(
		select 
		cast(max([MessageAccess].id)as int)Id
		from 
		[Message] with(nolock) 
		join MessageAccess with(nolock)  on [Message].id=MessageAccess.MessageId
		where MessageAccess.ToUser=@userId and IsSeen=0)dt1
		left join(
		select distinct n.MessageBody,n.LinkUrl from Notification n with(nolock)
		join NotificationAccess na with(nolock) on n.Id=na.NotificationId
		where na.ToUserId=@userId and IsSeen=0 and n.IsDeleted=0 and na.IsDeleted=0 and  IsWindow=0)dt2 on 1=1
		where dt1.Id is not null or dt2.MessageBody is not null

		update na
		set IsSeen=1
		from NotificationAccess na
		join Notification n with(nolock) on n.Id=na.NotificationId
		where  na.ToUserId=@userId and  na.IsSeen=0 and na.IsDeleted=0 and  IsWindow=0
END
";

        /// <summary>
        /// Guarded drop for sp_getWindowNotification, run before GetWindowNotificationSP.
        /// </summary>
        public static string GetWindowNotificationSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getWindowNotification')  
DROP PROCEDURE sp_getWindowNotification  
";
        /// <summary>
        /// Returns the distinct unseen window notifications (isWindow=1) for the user, then sets
        /// IsSeen on all of the user's undeleted window notifications. The read comes before the
        /// update, so the rows returned are exactly those that were still unseen.
        /// </summary>
        public static string GetWindowNotificationSP => @"

CREATE PROCEDURE sp_getWindowNotification
	-- Add the parameters for the stored procedure here
	@userId char(36)
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	select distinct n.MessageBody,n.LinkUrl from Notification n with(nolock) 
    join NotificationAccess na with(nolock) on n.Id = na.NotificationId 
    where na.ToUserId = @userId and IsSeen = 0 and n.IsDeleted = 0 and na.IsDeleted = 0 and isWindow=1 


	update na
	set IsSeen=1
	from NotificationAccess na
    join [Notification] n  with(nolock) on n.Id = na.NotificationId 
	where na.ToUserId=@userId and n.IsDeleted = 0 and na.IsDeleted = 0 and isWindow=1
END
";
        /// <summary>
        /// Guarded drop for sp_getUserAddresses, run before GetUserAddressesSP.
        /// </summary>
        public static string GetUserAddressesSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getUserAddresses')  
DROP PROCEDURE sp_getUserAddresses  
";

        public static string GetUserAddressesSP => @"

CREATE PROCEDURE sp_getUserAddresses
	-- Add the parameters for the stored procedure here
	@UserId varchar(4000),
	@CurrentUserId varchar(36),
	@FromDate datetime2,
	@ToDate datetime2
AS
BEGIN
--select id,email from aspnetusers
--sp_getUserAddresses null,'aeff3ad4-e986-4e65-8aa7-18c45742923a',null,null
--sp_getUserAddresses null,'aeff3ad4-e986-4e65-8aa7-18c45742923a','2023-07-01','2023-07-26'
--select * from string_split('asdsadsad',',')
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;
	set @UserId=isnull(@UserId,@CurrentUserId)
	set @FromDate=isnull(@FromDate,cast(GETDATE() as date))
	set @ToDate=isnull(@ToDate,dateadd(day,1,GETDATE()))
	--select @FromDate,@ToDate
    -- Insert statements for procedure here
	SELECT LogAddress.Latitude,LogAddress.Longitude,LogAddress.CreatedDate,UserName from LogAddress with(nolock)
	join AspNetUsers with(nolock) on LogAddress.UserId=AspNetUsers.id
	join string_split(@UserId,',') users on value=UserId
	where CreatedDate between @FromDate and @ToDate
END

";

        /// <summary>
        /// Guarded drop for sp_seen_notif, run before SeenNotifSP.
        /// </summary>
        public static string SeenNotifSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_seen_notif')  
DROP PROCEDURE sp_seen_notif  
";

        /// <summary>
        /// Marks one notification seen for one user. The pair of ToUserId and NotificationId picks
        /// the rows, so a wrong pair updates nothing, and no result is returned either way.
        /// </summary>
        public static string SeenNotifSP => @"
CREATE PROCEDURE sp_seen_notif 
	-- Add the parameters for the stored procedure here
	@userId varchar(36),
	@notifId int
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	update NotificationAccess
	set IsSeen=1
	where ToUserId=@userId and NotificationId=@notifId
END

";
        /// <summary>
        /// Guarded drop for sp_getUserByRole, run before GetUserByRoleSP.
        /// </summary>
        public static string GetUserByRoleSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getUserByRole')  
DROP PROCEDURE sp_getUserByRole  
";

        /// <summary>
        /// Counts users per role name as Name/Value pairs. A user with several roles is counted
        /// under each one. Users without a role do not appear, because both joins are inner.
        /// </summary>
        public static string GetUserByRoleSP => @"
CREATE PROCEDURE sp_getUserByRole 
	-- Add the parameters for the stored procedure here
	@uid varchar(36)
AS
BEGIN
--sp_getUserByRole ''
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	SELECT r.Name,count(*) Value from AspNetUsers u with(nolock)
	join AspNetUserRoles ur with(nolock) on ur.UserId = u.Id
	join AspNetRoles r with(nolock) on ur.RoleId=r.Id
	group by r.Name
END
";

        /// <summary>
        /// Guarded drop for sp_getUserByWorkLocation, run before GetUserByWorkLocationSP.
        /// </summary>
        public static string GetUserByWorkLocationSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getUserByWorkLocation')  
DROP PROCEDURE sp_getUserByWorkLocation  
";

        /// <summary>
        /// Counts users per WorkLocation title. Users without a WorkLocationId drop out at the
        /// inner join. Two locations sharing a title merge into one count, because the grouping is
        /// by Title.
        /// </summary>
        public static string GetUserByWorkLocationSP => @"
CREATE PROCEDURE sp_getUserByWorkLocation 
	-- Add the parameters for the stored procedure here
	@uid varchar(36)
AS
BEGIN
--sp_getUserByWorkLocation ''
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	SELECT w.Title Name,count(*) Value from AspNetUsers u with(nolock)
	join WorkLocation w with(nolock) on w.Id=u.WorkLocationId
	group by w.Title
END
";

        /// <summary>
        /// Guarded drop for sp_getUserByLastLocation, run before GetUserByLastLocationSP.
        /// </summary>
        public static string GetUserByLastLocationSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getUserByLastLocation')  
DROP PROCEDURE sp_getUserByLastLocation  
";

        /// <summary>
        /// Gives each user's latest LogAddress entry, the one with the highest Id, as Value
        /// 'latitude;;;longitude;;;address'. Users with no log still get a row through the left
        /// join, but their Value is null, since concatenating null yields null under the default
        /// CONCAT_NULL_YIELDS_NULL setting. The same happens when Address alone is null.
        /// </summary>
        public static string GetUserByLastLocationSP => @"
CREATE PROCEDURE sp_getUserByLastLocation 
	-- Add the parameters for the stored procedure here
	@uid varchar(36)
AS
BEGIN
--sp_getUserByLastLocation ''
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	SELECT u.UserName Name,cast(Latitude as nvarchar(30))+';;;'+cast(Longitude as nvarchar(30))+';;;'+l.Address Value from AspNetUsers u with(nolock)
	left join LogAddress l with(nolock) on l.Id=(select max(Id) from LogAddress with(nolock) where UserId=u.id)
END
";

        /// <summary>
        /// Guarded drop for sp_getContactMessageForAdmin, run before GetContactMessageForAdminSP.
        /// </summary>
        public static string GetContactMessageForAdminSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getContactMessageForAdmin')  
DROP PROCEDURE sp_getContactMessageForAdmin  
";
        public static string GetContactMessageForAdminSP => @"

create PROCEDURE [dbo].[sp_getContactMessageForAdmin]
	-- Add the parameters for the stored procedure here
	@userId nvarchar(36),
	@contactId nvarchar(36),
	@minimumId int,
	@topCount int,
	@IsGroup bit=0,
	@messAccId int=null
AS
BEGIN
--   [sp_getContactMessageForAdmin] 'aeff3ad4-e986-4e65-8aa7-18c45742923a','b9ca8708-8d95-4027-b7c9-6cba138ccbda',0,40
--   [sp_getContactMessage] 'b9ca8708-8d95-4027-b7c9-6cba138ccbda','54c379d2-17a2-4284-b6c9-68b7101f9d42',0,40
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	--select 'gggg' body,'gggg'  OtherUserId,cast(1 as bit) IsReciver-- from
	if(@IsGroup=0)
	begin
		select 
			--(case when isnull(MessageAccess.ReplyId,0)<>0 then SUBSTRING(reply.Body,1,20)+ (case when len(reply.Body)>20 then '...' else '' end)+ N',;,'   when MessageAccess.ForwardId is not null then N'Forward >> ,;,' else '' end
			--+[Message].Body) Body,
			(case 
			when isnull(MessageAccess.ReplyId,0)<>0 then 
				SUBSTRING(reply.Body,1,20)+ (case when len(reply.Body)>20 then '...' else '' end) + N',;,'
			when MessageAccess.ForwardId is not null then 
				N'FF>>'+(select FirstName+' '+LastName from aspnetusers aspu with(nolock) where aspu.id=Message.UserId)+N'>> ,;,' else '' end
			--+[Message].Body) Body,
+
			case when [Message].IsFile=1 then cast(mfh.FileUniqueId as nvarchar(36))+mfh.Extension else [Message].Body end
) Body,
			[Message].IsFile,
			cast(case when @userId=MessageAccess.UserId then 1 else 0 end as bit) IsReciver,
			MessageAccess.CreatedDate,
			MessageAccess.Id ,
			cast(case when @userId=MessageAccess.ToUser then null else MessageAccess.IsSeen end as bit) IsSeen,
			cast(case when @userId=MessageAccess.ToUser then null else MessageAccess.IsDevilerd end as bit) IsDevilerd,
			MessageAccess.ForwardId,MessageAccess.ReplyId,
			MessageAccess.IsDeleted
		from  MessageAccess with(nolock)
		join [Message] with(nolock) on [Message].id=MessageAccess.MessageId 
		left join MessageFileHelper mfh with(nolock) on mfh.MessegeId=[Message].Id 			--	insert into MessageFileHelper (MessegeId,FileUniqueId,Extension)values(@messId,newid(), @ext)

		left join MessageAccess replyAccess with(nolock) on replyAccess.Id=MessageAccess.ReplyId
		left join Message reply with(nolock) on reply.id=replyAccess.MessageId
		where ((MessageAccess.UserId=@userId and MessageAccess.ToUser=@contactId) or 
			  (MessageAccess.ToUser=@userId and MessageAccess.UserId=@contactId)) and (@messAccId is null or @messAccId=MessageAccess.Id)
			  and (@minimumId=0 or MessageAccess.id<@minimumId)
		order by MessageAccess.Id desc
		OFFSET 0 ROWS FETCH NEXT @topCount ROWS ONLY
end
	else
	begin
		if(exists(select 1 from GroupUser gu with(nolock)
		join [Group] g on g.id= gu.GroupId
		where @contactId=cast(g.GroupUniqueeId as nvarchar(36)) and @userId=GroupUserId and gu.IsDeleted=0 and g.IsDeleted=0))
		begin
		
			select 
				--(case when isnull(MessageAccess.ReplyId,0)<>0 then SUBSTRING(reply.Body,1,20)+ (case when len(reply.Body)>20 then '...' else '' end)+ N',;,'   when MessageAccess.ForwardId is not null then N'Forward >> ,;,' else '' end
				--+[Message].Body) Body,
				u.FirstName+ ' '+u.LastName+': '+
				(case 
				when isnull(MessageAccess.ReplyId,0)<>0 then 
					SUBSTRING(reply.Body,1,20)+ (case when len(reply.Body)>20 then '...' else '' end) + N',;,'
				when MessageAccess.ForwardId is not null then 
					N'FF>>'+(select FirstName+' '+LastName from aspnetusers aspu with(nolock) where aspu.id=Message.UserId)+N'>> ,;,' else '' end
				--+[Message].Body) Body,
				+
			case when [Message].IsFile=1 then cast(mfh.FileUniqueId as nvarchar(36))+mfh.Extension else [Message].Body end
) Body,
				[Message].IsFile,
				cast(case when @userId=MessageAccess.UserId then 1 else 0 end as bit) IsReciver,
				MessageAccess.CreatedDate,
				MessageAccess.Id ,
				cast(case when @userId=MessageAccess.ToUser then null else MessageAccess.IsSeen end as bit) IsSeen,
				cast(case when @userId=MessageAccess.ToUser then null else MessageAccess.IsDevilerd end as bit) IsDevilerd,
				MessageAccess.ForwardId,MessageAccess.ReplyId,
				u.FirstName+' '+u.LastName grpContactName
				,MessageAccess.IsDeleted
			from  MessageAccess with(nolock)
			join [Message] with(nolock) on [Message].id=MessageAccess.MessageId 
		left join MessageFileHelper mfh with(nolock) on mfh.MessegeId=[Message].Id 			--	insert into MessageFileHelper (MessegeId,FileUniqueId,Extension)values(@messId,newid(), @ext)

			join AspNetUsers u with(nolock) on u.Id=MessageAccess.UserId
			left join MessageAccess replyAccess with(nolock) on replyAccess.Id=MessageAccess.ReplyId
			left join Message reply with(nolock) on reply.id=replyAccess.MessageId
			where ( MessageAccess.ToUser=@contactId or MessageAccess.UserId=@contactId) and (@messAccId is null or @messAccId=MessageAccess.Id)
				  and (@minimumId=0 or MessageAccess.id<@minimumId)
			order by MessageAccess.Id desc
			--OFFSET 0 ROWS FETCH NEXT @topCount ROWS ONLY
			
			
		end
	end
END


";
        /// <summary>
        /// Guarded drop for sp_monitorNotification, run before MonitorNotificationSP.
        /// </summary>
        public static string MonitorNotificationSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_monitorNotification')  
DROP PROCEDURE sp_monitorNotification  
";

        /// <summary>
        /// Lists every undeleted notification, newest first, with its count of access rows and how
        /// many of those are seen. The left join keeps notifications without recipients as one null
        /// row, for which count(na.id) gives 0 and the CASE's ELSE makes cntSeen 0 as well.
        /// </summary>
        public static string MonitorNotificationSP => @"
CREATE PROCEDURE sp_monitorNotification
	-- Add the parameters for the stored procedure here
	@uid varchar(36)
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	SELECT n.Id,n.CreatedDate,n.MessageBody,n.LinkUrl,cast(count(na.id)as int) cntAll,cast(sum(case when na.IsSeen=1 then 1 else 0 end)as int)cntSeen from Notification n with(nolock)
	left join NotificationAccess na with(nolock) on n.id=na.NotificationId
	where n.IsDeleted=0
	group by n.Id,n.CreatedDate,n.MessageBody,n.LinkUrl
	order by n.Id desc
END

";

        /// <summary>
        /// Guarded drop for sp_NotificationAccessMonitor, run before NotificationAccessMonitorSP.
        /// </summary>
        public static string NotificationAccessMonitorSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_NotificationAccessMonitor')  
DROP PROCEDURE sp_NotificationAccessMonitor  
";

        /// <summary>
        /// Returns every access row of one notification with the recipient's username. Recipients
        /// missing from AspNetUsers drop out at the join. Deleted access rows are included, since
        /// nothing filters IsDeleted.
        /// </summary>
        public static string NotificationAccessMonitorSP => @"
CREATE PROCEDURE sp_NotificationAccessMonitor
	-- Add the parameters for the stored procedure here
	@uid varchar(36),
	@notificationId int
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	select NotificationAccess.*,AspNetUsers.UserName from NotificationAccess with(nolock)
	join AspNetUsers on ToUserId=AspNetUsers.id
	where NotificationId=@notificationId
END

";

        /// <summary>
        /// Guarded drop for sp_getEntryExitData, run before GetEntryExitDataSP.
        /// </summary>
        public static string GetEntryExitDataSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getEntryExitData')  
DROP PROCEDURE sp_getEntryExitData  
";

        public static string GetEntryExitDataSP => @"
CREATE PROCEDURE [dbo].[sp_getEntryExitData]
	-- Add the parameters for the stored procedure here
	@fromDate date,
	@toDate date,
	@UserIds varchar(4000),
	@BuildingId int,
	@TopCount int
AS
BEGIN
--sp_getEntryExitData '2023-08-05','2023-08-06','',''
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;
	set @BuildingId=isnull(@BuildingId,0)
	set @UserIds=isnull(@UserIds,'')
    -- Insert statements for procedure here
	--declare @t bigint =  case when @TopCount=20 then 20 else  0x7fffffffffffffff end;
	declare @t bigint =  case when @TopCount=20 then cast(20 as bigint) else  cast(0x7fffffffffffffff as bigint) end ;


	select EntryExit.CreatedDate,EntryExit.IsEnter,
	aspnetusers.FirstName+' '+aspnetusers.LastName +'-'+aspnetusers.PersonnelNo ToUserName ,building.Title BuldingName 
	from [EntryExit] with(nolock) 
	join aspnetusers with(nolock) on aspnetusers.Id=EntryExit.ToUserId 
	join building with(nolock) on EntryExit.BuilingId=building.id 
	join (select value userid from string_split(@UserIds,','))dt_users on EntryExit.ToUserId=dt_users.userid or @UserIds=''
	where [EntryExit].CreatedDate between @fromDate and @toDate 
	--and (ToUserId=@UserId or @UserId='')
	and ([EntryExit].BuilingId=@BuildingId or @BuildingId=0)
	order by EntryExit.CreatedDate desc
	OFFSET 0 ROWS FETCH NEXT @t ROWS ONLY
END
";
        /// <summary>
        /// Guarded drop for sp_getQRCodeData, run before GetQRCodeDataSP.
        /// </summary>
        public static string GetQRCodeDataSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getQRCodeData')  
DROP PROCEDURE sp_getQRCodeData  
";

        public static string GetQRCodeDataSP => @"
CREATE PROCEDURE sp_getQRCodeData 
	-- Add the parameters for the stored procedure here
	@Code varchar(36),
	@guardUserId varchar(36),
	@buildingId int
AS
BEGIN
--sp_getQRCodeData 'B1D2E168-410A-4668-9C2F-0A46401B0970','aeff3ad4-e986-4e65-8aa7-18c45742923a',1
/*
select * from aspnetusers
*/
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;
	declare @today date =getdate()
	declare @tomorrow date =dateadd(day,1,getdate())

	declare @enterOrExitTime datetime2 =getdate()
	declare @EnterOrExitUser varchar(36) =(select id from AspNetUsers with(nolock) where QRCode=@Code)
	declare @isEnter bit=1
	select 
		@isEnter=case when count(*)%2=1 then cast(0 as bit) else cast(1 as bit)end  
	from EntryExit with(nolock) 
	where ToUserId=@EnterOrExitUser and CreatedDate between @today and @tomorrow

	set @isEnter=isnull(@isEnter,1)

	declare @building nvarchar(100)=(select title from Building where id=@buildingId)
    -- Insert statements for procedure here
	select u.FirstName+ N' ' + u.LastName FullName
	,u.UserName
	,u.PersonnelNo
	,c.Title Company
	,d.Title Department
	,u.Position
	,u.NationalCode IDOrPassportNo
	,u.DrivingLicenseNo DrivingLicenseNo
	,u.CarPlateNo CarPlateNo
	,u.JoiningDate JoiningDateMiladi
	,u.ProfilePic pictureFile
	,@isEnter IsEnterNow
	,@building Building
	,@enterOrExitTime EnterOrExitTime
	from AspNetUsers u with(nolock)
	left join Company c with(nolock) on c.Id=u.CompanyId
	left join Department d with(nolock) on d.Id=u.DepartmentId
	where u.id=@EnterOrExitUser

	if(@EnterOrExitUser is not null)
	insert into EntryExit(BuilingId,CreatedDate,IsEnter,ToUserId,UserId,IsDeleted)
	values(@buildingId,@enterOrExitTime,@isEnter,@EnterOrExitUser,@guardUserId,0)
END
";

        /// <summary>
        /// Guarded drop for sp_getAllValidUsers, run before GetAllValidUsersSP.
        /// </summary>
        public static string GetAllValidUsersSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getAllValidUsers')  
DROP PROCEDURE sp_getAllValidUsers  
";

        /// <summary>
        /// Returns the contact directory for an active, undeleted caller, and no result set at all
        /// otherwise. A user appears when active, undeleted, not in the 'Guards' role, and either
        /// not 'family' or linked to the caller by RelatedToId. The r.Name test also removes users
        /// with no role, because a comparison with null is never true. UNION removes identical rows
        /// only, so a user whose rows differ can appear more than once. Groups the caller belongs
        /// to are added with GroupBIO as CompanyName and IsGroup 1.
        /// </summary>
        public static string GetAllValidUsersSP => @"
CREATE PROCEDURE [dbo].[sp_getAllValidUsers]
	-- Add the parameters for the stored procedure here
	@userid char(36)
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	if(exists(select 1 from AspNetUsers with(nolock) where IsActive=1 and IsDeleted=0 and id=@userid))
		select 
			cast(ProfilePic as nvarchar(200))ProfilePic,
			cast(CompanyName as nvarchar(200))CompanyName,
			cast(Position as nvarchar(200))Position,
			cast(Id as nvarchar(200))Id,
			cast([Name] as nvarchar(200))[Name],
			cast(PersonnelNo as nvarchar(200))PersonnelNo,
			IsGroup
		from(
			select ProfilePic,
				c.Title CompanyName,
				Position,
				u.Id,
				isnull(FirstName ,'') + ' ' + isnull(LastName,'')[Name],
				PersonnelNo,
				cast(0 as bit)IsGroup
			from aspnetusers u with(nolock)
			left join AspNetUserRoles ur with(nolock) on u.id=ur.UserId
			left join AspNetRoles r with(nolock) on ur.RoleId=r.Id
			left join Company c with(nolock) on u.CompanyId=c.Id
			where r.Name<>'Guards' and (r.Name<>'family' or u.RelatedToId=@userid)
			and u.IsActive=1 and u.IsDeleted=0
			union
			Select 
				[Group].GroupIcon ProfilePic,
				[Group].GroupBIO CompanyName,
				'' Position,
				cast([Group].GroupUniqueeId as nvarchar(36)) Id,
				isnull([Group].Title,'') [Name],
				'' PersonnelNo,
				cast(1 as bit)IsGroup
			from [Group] with(nolock)
			join GroupUser with(nolock) on GroupUser.GroupId=[Group].Id 
			where 
			GroupUser.GroupUserId=@userid
		)dt
END
";
        /// <summary>
        /// Guarded drop for sp_deleteChat, run before DeleteChatSP.
        /// </summary>
        public static string DeleteChatSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_deleteChat')  
DROP PROCEDURE sp_deleteChat  
";

        /// <summary>
        /// Soft-deletes a whole direct conversation in both directions. It first flags every
        /// Message between the two users, judged by Message.UserId and the access ToUser, then
        /// flags the same access rows with a LastChangeDate stamp. The second update repeats the
        /// join rather than reading the first update's flags, so both updates select the same rows.
        /// Nothing is returned.
        /// </summary>
        public static string DeleteChatSP => @"
CREATE PROCEDURE sp_deleteChat
	-- Add the parameters for the stored procedure here
	@userId char(36), 
	@contactId char(36)
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	update m
	set m.IsDeleted=1
	from Message m
	join MessageAccess ma on ma.MessageId=m.Id
	where 
	(m.UserId=@contactId and ma.ToUser=@userId)or
	(m.UserId=@userId and ma.ToUser=@contactId)

	update ma
	set ma.IsDeleted=1
	,ma.LastChangeDate=getdate()
	from Message m
	join MessageAccess ma on ma.MessageId=m.Id
	where 
	(m.UserId=@contactId and ma.ToUser=@userId)or
	(m.UserId=@userId and ma.ToUser=@contactId)


END
";
        /// <summary>
        /// Guarded drop for sp_getFileAccess, run before GetFileAccessSP.
        /// </summary>
        public static string GetFileAccessSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getFileAccess')  
DROP PROCEDURE sp_getFileAccess  
";

        public static string GetFileAccessSP => @"
CREATE PROCEDURE sp_getFileAccess
	-- Add the parameters for the stored procedure here
	@userId varchar(36),
	@fileName nvarchar(4000),
	@fileType varchar(3)
AS
BEGIN
--sp_getFileAccess 'b9ca8708-8d95-4027-b7c9-6cba138ccbda','24C96C8C-E79F-40B0-90A2-82C45F788508.jpg','up'

/*
declare @fileName nvarchar(50)='24C96C8C-E79F-40B0-90A2-82C45F788508.jpg'
select * from MessageFileHelper mfh
where 
lower(cast(mfh.FileUniqueId as nvarchar(36)))  like '%'+lower('24C96C8C')+'%'
*/
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;
    -- Insert statements for procedure here
declare @isAdmin bit =0
	select @isAdmin=1 from AspNetUsers u
	join AspNetUserRoles ur on UserId=u.id
	join AspNetRoles r on r.Id=ur.RoleId and r.Name='Administrator'
	where u.id=@userId
	--select * from AspNetRoles
	select top 1 cast(1 as bit) HasPermission,m.Body from [Message] m with(nolock)
	join MessageAccess ma on m.Id=ma.MessageId
	left join [group] g on g.GroupUniqueeId=ma.ToUser or g.GroupUniqueeId=ma.UserId
	left join [GroupUser] gu on g.id=gu.GroupId
	join MessageFileHelper mfh with(nolock) on mfh.MessegeId=m.Id 			--	insert into MessageFileHelper (MessegeId,FileUniqueId,Extension)values(@messId,newid(), @ext)
	where (m.UserId=@userId or ma.ToUser=@userId or gu.GroupUserId=@userId or @isAdmin=1) and IsFile=1 and 
	( lower(cast(mfh.FileUniqueId as nvarchar(36))+mfh.Extension)=lower(@fileName) 
 or 	(lower(mfh.Extension)='.pdf'  and lower(cast(mfh.FileUniqueId as nvarchar(36))+'.jpg')=lower(@fileName)) 
 or 	(lower(mfh.Extension)='.doc'  and lower(cast(mfh.FileUniqueId as nvarchar(36))+'.jpg')=lower(@fileName)) 
 or 	(lower(mfh.Extension)='.docx' and lower(cast(mfh.FileUniqueId as nvarchar(36))+'.jpg')=lower(@fileName)) 
 )
	and @fileType='up'
END
";
        /// <summary>
        /// Guarded drop for sp_searchContent, run before SearchContentSP.
        /// </summary>
        public static string SearchContentSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_searchContent')  
DROP PROCEDURE sp_searchContent  
";

        public static string SearchContentSP => @"
CREATE PROCEDURE [dbo].[sp_searchContent]
	-- Add the parameters for the stored procedure here
	@userId varchar(36),
	@searchKey nvarchar(2000)

AS
BEGIN
--select id,username,firstname,lastname from aspnetusers
--exec sp_searchContent 'aeff3ad4-e986-4e65-8aa7-18c45742923a',N'تست'
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	select 
	ma.Id,
	cast(case when ou.id is null then g.GroupUniqueeId else ou.id end as varchar(36)) userId,
	m.Body,
	case when ou.id is null then g.Title else isnull(ou.FirstName,'')+' ' +isnull(ou.LastName,'')end ContactName,
	case when ou.id is null then g.GroupIcon else ou.ProfilePic end ProfilePic,
	cast(case when ma.UserId=@userId then 1 else 0 end as bit) IsReciver,
	ma.CreatedDate,
	case when ou.id is null then cast(1 as bit) else cast(0 as bit) end IsGroup
	from [Message] m with(nolock)
	join MessageAccess ma with(nolock) on m.Id=ma.MessageId
	left join aspnetusers ou with(nolock) on (case when m.UserId=@userId then ma.ToUser else m.UserId end)=ou.id
	and ou.IsDeleted=0 and ou.IsActive=1
	left join [group] g with(nolock) on ma.ToUser=cast(g.GroupUniqueeId as nvarchar(36))
	join aspnetusers mu with(nolock) on (case when m.UserId=@userId then m.UserId else ma.ToUser end)=mu.id
	where (m.UserId=@userId or ma.ToUser=@userId) and replace(replace(m.Body,N'ي',N'ی'),N'ك',N'ک') like N'%'+replace(replace(@searchKey,N'ي',N'ی'),N'ك',N'ک')+'%' and 
	m.IsDeleted=0 and ma.IsDeleted=0 and mu.IsDeleted=0  and mu.IsActive=1 and (ou.id is not null or g.id is not null)
END
";
        /// <summary>
        /// Guarded drop for sp_updateCallLog, run before UpdateCallLogSP.
        /// </summary>
        public static string UpdateCallLogSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_updateCallLog')  
DROP PROCEDURE sp_updateCallLog  
";

        public static string UpdateCallLogSP => @"
CREATE PROCEDURE [dbo].[sp_updateCallLog]
	-- Add the parameters for the stored procedure here
	@userid varchar(36),
	@touserid varchar(36),
	@isAnswer bit,
	@duration float=null
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	update c  
	set IsAnswer=@isAnswer ,duration=isnull(@duration,0)
	from calllog c 
	join (
		select top 1 id from calllog with(nolock)
		where (userid=@userid and touserid=@touserid)or (userid=@touserid and touserid=@userid)
		order by id desc
	)[call] on c.id=[call].id;


	select 1;
END";
        /// <summary>
        /// Guarded drop for sp_getCall, run before GetCallSP.
        /// </summary>
        public static string GetCallSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getCall')  
DROP PROCEDURE sp_getCall  
";

        /// <summary>
        /// Lists every call the user placed or received, newest id first, with the other party's
        /// picture and name. The CASE picks ToUserId when the user placed the call and UserId
        /// otherwise. Calls whose other party has no AspNetUsers row are dropped by the inner join,
        /// and there is no paging.
        /// </summary>
        public static string GetCallSP => @"
CREATE PROCEDURE sp_getCall
	-- Add the parameters for the stored procedure here
	@uid varchar(36)
AS
BEGIN
/*
declare @uid varchar(36)=(select top 1 id from aspnetusers with(nolock) where email like 'first.user%')
select @uid 
exec sp_getCall @uid
exec sp_getCall 'aeff3ad4-e986-4e65-8aa7-18c45742923a'
*/
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here

    -- Insert statements for procedure here
	select UserId,ToUserId,CreatedDate,Duration,IsAnswer,IsVideo,u.ProfilePic,
	isnull(u.FirstName,'')+' ' +isnull(u.LastName,'') ContactName
	from calllog c with(nolock) 
	join AspNetUsers u with(nolock) on (case when c.userid=@uid then c.ToUserId else c.userid end)=u.id
	where userid=@uid or toUserid=@uid 
	order by c.id desc 
END";

        /// <summary>
        /// Guarded drop for sp_seenInGroup, run before SeenInGroupSP.
        /// </summary>
        public static string SeenInGroupSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_seenInGroup')  
DROP PROCEDURE sp_seenInGroup  
";

        public static string SeenInGroupSP => @"
CREATE PROCEDURE [dbo].[sp_seenInGroup]
	-- Add the parameters for the stored procedure here
	
                    --@userId varchar(36),
                    @GroupUserId varchar(36),
                    @MessegeAccessId int=null,
					@groupuid varchar(36)=null
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	if(not exists(	select 1 from GroupUserSeen with(nolock)
	where GroupUserId=@GroupUserId and MessegeAccessId=@MessegeAccessId))
	begin
		declare @userId varchar(36)=(select UserId from MessageAccess with(nolock) where id=@MessegeAccessId)

		if(@MessegeAccessId is not null)
		begin
			if(not exists(select 1 from GroupUserSeen with(nolock) where MessegeAccessId=@MessegeAccessId and GroupUserId=@GroupUserId))
			begin
				insert into GroupUserSeen (GroupUserId,CreatedDate,IsSeen,MessegeAccessId,UserId,IsDeleted)
				values (@GroupUserId,getdate(),1,@MessegeAccessId,@userId,0)

				select cast(SCOPE_IDENTITY() as int)

				update messageaccess
				set IsSeen=1,IsDevilerd=1
				where touser=@groupuid and IsSeen=0  and id=@MessegeAccessId
			end
		end
		else
		begin
			insert into GroupUserSeen (GroupUserId,CreatedDate,IsSeen,MessegeAccessId,UserId,IsDeleted)
			select  @GroupUserId,getdate(),1,messageaccess.id,@userId,0 from messageaccess with(nolock)
			left join GroupUserSeen with(nolock) on GroupUserSeen.MessegeAccessId=messageaccess.id and GroupUserSeen.IsSeen=1 and GroupUserSeen.GroupUserId=@GroupUserId
			where touser=@groupuid and GroupUserSeen.id is null and messageaccess.UserId<>@GroupUserId
			
			select cast(SCOPE_IDENTITY() as int)

			update messageaccess
			set IsSeen=1,IsDevilerd=1
			where touser=@groupuid and IsSeen=0 
		end
	end
	else
		select cast(0 as int)

END";
        /// <summary>
        /// Guarded drop for sp_getGroupUsers, run before GetGroupUsersSP.
        /// </summary>
        public static string GetGroupUsersSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getGroupUsers')  
DROP PROCEDURE sp_getGroupUsers  
";

        public static string GetGroupUsersSP => @"
create PROCEDURE [dbo].[sp_getGroupUsers]
	-- Add the parameters for the stored procedure here
	@userid char(36),
	@grpId char(36)
AS
BEGIN
--exec [dbo].sp_getGroupUsers 'aeff3ad4-e986-4e65-8aa7-18c45742923a','00000000-0000-0000-0000-000000000000'
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	if(exists(select 1 from [group] g with(nolock)
	join GroupUser gu with(nolock) on gu.GroupId=g.id
	where gu.IsDeleted=0 and g.IsDeleted=0 and cast(g.GroupUniqueeId as nvarchar(36))=@grpId and gu.GroupUserId=@userid))
		select distinct ProfilePic,
		c.Title CompanyName,
		Position,
		u.Id,
		isnull(FirstName ,'') + ' ' + isnull(LastName,'')Name,
		PersonnelNo,
		g.id grpid
		from aspnetusers u with(nolock)
		left join Company c with(nolock) on c.id=u.CompanyId
		join GroupUser gu with(nolock) on gu.GroupUserId=u.id
		join [group] g with(nolock) on gu.GroupId=g.id
	where u.IsDeleted=0 and  u.IsActive=1 and gu.IsDeleted=0 and g.IsDeleted=0 and cast(g.GroupUniqueeId as nvarchar(36))=@grpId
END

";

        /// <summary>
        /// Guarded drop for sp_getSeenListMess, run before GetSeenListMessSP.
        /// </summary>
        public static string GetSeenListMessSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getSeenListMess')  
DROP PROCEDURE sp_getSeenListMess  
";

        public static string GetSeenListMessSP => @"
create PROCEDURE [dbo].sp_getSeenListMess
	-- Add the parameters for the stored procedure here
	@userid char(36),
	@messId int
AS
BEGIN
--exec [dbo].sp_getGroupUsers 'aeff3ad4-e986-4e65-8aa7-18c45742923a','00000000-0000-0000-0000-000000000000'
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	if(exists(select 1 from [Message] m with(nolock)
	join MessageAccess ma with(nolock) on ma.MessageId=m.id
	join [Group] g with(nolock) on ma.ToUser=cast(g.GroupUniqueeId as nvarchar(36))
	where ma.IsDeleted=0 and m.IsDeleted=0 and ma.UserId=@userid and ma.Id=@messId))
		select distinct 
		--ProfilePic,
		c.Title CompanyName,
		Position,
		--u.Id,
		isnull(FirstName ,'') + ' ' + isnull(LastName,'')Name,
		gus.CreatedDate
		--,
		--PersonnelNo
		from aspnetusers u with(nolock)
		left join Company c with(nolock) on c.id=u.CompanyId
		join GroupUserSeen gus with(nolock) on gus.GroupUserId=u.id and gus.IsDeleted=0 and gus.IsSeen=1
	where u.IsDeleted=0 and  u.IsActive=1 
	and gus.MessegeAccessId=@messId
END
";

        /// <summary>
        /// Guarded drop for sp_getOfflineContactAndGroups, run before GetOfflineContactAndGroupsSP.
        /// </summary>
        public static string GetOfflineContactAndGroupsSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getOfflineContactAndGroups')  
DROP PROCEDURE sp_getOfflineContactAndGroups  
";

        public static string GetOfflineContactAndGroupsSP => @"
CREATE PROCEDURE [dbo].[sp_getOfflineContactAndGroups] 
	-- Add the parameters for the stored procedure here
	@uid varchar(36),
	@lastChangeOfUser datetime=null
AS
BEGIN
--sp_getOfflineContactAndGroups 'aeff3ad4-e986-4e65-8aa7-18c45742923a'
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	select 
			cast(ProfilePic as nvarchar(200))ProfilePic,
			cast(CompanyName as nvarchar(200))CompanyName,
			cast(Position as nvarchar(200))Position,
			cast(Id as varchar(36))Id,
			cast(UserName as nvarchar(200))Username,
			cast([Name] as nvarchar(200))[Name],
			cast(PersonnelNo as nvarchar(200))PersonnelNo,
			cast(IsGroup as bit)IsGroup,
			cast([BIO] as nvarchar(1000))[Bio],
			cast(ISSOS as bit)ISSOS,
			OrderIdInChatList
		from(
			select ProfilePic,
				c.Title CompanyName,
				[BIO] ,
				Position,
				u.Id,
				u.UserName,
				isnull(FirstName ,'') + ' ' + isnull(LastName,'')[Name],
				PersonnelNo,
				cast(0 as bit)IsGroup,
				SOS ISSOS,
				OrderIdInChatList
			from aspnetusers u with(nolock)
			left join AspNetUserRoles ur with(nolock) on u.id=ur.UserId
			left join AspNetRoles r with(nolock) on ur.RoleId=r.Id
			left join Company c with(nolock) on u.CompanyId=c.Id
			where r.Name<>'Guards' and (r.Name<>'family' or u.RelatedToId=@uid)
			and u.IsActive=1 and u.IsDeleted=0 and (u.DateEdited>@lastChangeOfUser or  @lastChangeOfUser is null)
			union
			Select 
				[Group].GroupIcon ProfilePic,
				[Group].GroupBIO CompanyName,
				[Group].GroupBIO [BIO],
				'' Position,
				cast([Group].GroupUniqueeId as varchar(36)) Id,
				cast([Group].GroupUniqueeId as varchar(36)) UserName,
				isnull([Group].Title,'') [Name],
				'' PersonnelNo,
				cast(1 as bit)IsGroup,
				cast(0 as bit) ISSOS,
				2000 OrderIdInChatList
			from [Group] with(nolock)
			join GroupUser with(nolock) on GroupUser.GroupId=[Group].Id 
			where 
			cast(GroupUser.GroupUserId as varchar(36))=@uid  and ([Group].DateEdited>@lastChangeOfUser or [Group].CreatedDate>@lastChangeOfUser or  @lastChangeOfUser is null)
		)dt
		order by OrderIdInChatList
END
";

        /// <summary>
        /// This pair spells its suffix 'Sp' rather than 'SP'. C# names are case-sensitive, so
        /// callers must use exactly this spelling.
        /// </summary>
        public static string GetOfflineMessegeSpExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getOfflineMessege')  
DROP PROCEDURE sp_getOfflineMessege  
";
        public static string GetOfflineMessegeSp => @"
CREATE PROCEDURE [sp_getOfflineMessege]
	-- Add the parameters for the stored procedure here
	@uid varchar(36),
	@minId int=null,
	@lastChangeOfUser datetime=null,
	@editId int=null
AS
BEGIN
/*
select id,username,email from aspnetusers where username like '%first.user%'
select id,username,email from aspnetusers where username like '%first.user@%'
[sp_getOfflineMessege] 'aeff3ad4-e986-4e65-8aa7-18c45742923a'
[sp_getOfflineMessege] '924171e1-d3bb-4de6-b09b-ed451b5a96f8',61309,'2023-10-20 07:24:16.420'
[sp_getOfflineMessege] 'ca9af57b-d62c-4c9f-a8fc-dea324cdb4a3',1746,'2023-12-15 20:08:00',1756

select * from MessageAccess 
where id in(59310,59311,60307,60308,61307,61308,61309)

	select top 10 * from Messagea
	order by id desc
*/
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;
	declare @messedtid int= (select m.Id from Message m
	join MessageAccess ma on ma.MessageId=m.id
	where ma.id=@editId)
    -- Insert statements for procedure here

	select m.Id,case when IsFile=1 then cast(mfh.FileUniqueId as nvarchar(36))+mfh.Extension else Body end Body, IsFile, m.CreatedDate, m.IsDeleted, m.UserId,(case when g.id is null then 0 else 1 end)IsGroup--,ma.Id maid,tu.id tuid,g.id gid,gu.Id [guid],u.id [uid] 
	from [Message] m with(nolock)
	join MessageAccess ma with(nolock) on MessageId=m.id
	left join MessageFileHelper mfh with(nolock) on mfh.MessegeId=m.Id 		
	left join AspNetUsers tu with(nolock) on ma.ToUser=tu.Id and tu.IsActive=1 and tu.IsDeleted=0 
	left join [Group] g with(nolock) on ma.ToUser=cast(g.GroupUniqueeId as nvarchar(36)) and g.IsDeleted=0 
	left join [GroupUser] gu with(nolock) on g.id=gu.GroupId and gu.IsDeleted=0
	join AspNetUsers u with(nolock) on  ma.UserId=u.Id and u.IsActive=1 and u.IsDeleted=0
	where (isnull(@minId,0)=0 or m.Id>@minId or m.LastChangeDate>@lastChangeOfUser or 
	m.Id=@messedtid) 
	and ma.IsDeleted=0 
	and (tu.Id is not null or g.Id is not null)
	and (ma.UserId=@uid or ma.ToUser=@uid or gu.GroupUserId=@uid)	

END
";
        /// <summary>
        /// Guarded drop for sp_getOfflineMessegeAccess, run before GetOfflineMessegeAccessSP.
        /// </summary>
        public static string GetOfflineMessegeAccessSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getOfflineMessegeAccess')  
DROP PROCEDURE sp_getOfflineMessegeAccess  
";

        public static string GetOfflineMessegeAccessSP => @"
CREATE PROCEDURE [dbo].[sp_getOfflineMessegeAccess]
	-- Add the parameters for the stored procedure here
	@uid varchar(36),
	@minId int=null,
	@lastChangeOfUser datetime=null
AS
BEGIN
/*
select id,username,email from aspnetusers where username like '%first.user%'
[sp_getOfflineMessegeAccess] 'aeff3ad4-e986-4e65-8aa7-18c45742923a'
*/
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	select ma.*
	from [Message] m with(nolock)
	join MessageAccess ma with(nolock) on MessageId=m.id
	left join AspNetUsers tu with(nolock) on ma.ToUser=tu.Id and tu.IsActive=1 and tu.IsDeleted=0 
	left join [Group] g with(nolock) on ma.ToUser=cast(g.GroupUniqueeId as nvarchar(36)) and g.IsDeleted=0 
	left join [GroupUser] gu with(nolock) on g.id=gu.GroupId and gu.IsDeleted=0
	join AspNetUsers u with(nolock) on  ma.UserId=u.Id and u.IsActive=1 and u.IsDeleted=0
	where (isnull(@minId,0)=0 or ma.id>@minId or ma.LastChangeDate>@lastChangeOfUser) 
	and ma.IsDeleted=0 
	and (tu.Id is not null or g.Id is not null)
	and (ma.UserId=@uid or ma.ToUser=@uid or gu.GroupUserId=@uid)
	
END
";
        /// <summary>
        /// Guarded drop for sp_getOfflineCallLog, run before GetOfflineCallLogSP.
        /// </summary>
        public static string GetOfflineCallLogSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getOfflineCallLog')  
DROP PROCEDURE sp_getOfflineCallLog  
";

        public static string GetOfflineCallLogSP => @"
Create PROCEDURE [dbo].[sp_getOfflineCallLog] 
	-- Add the parameters for the stored procedure here
	@uid varchar(36),
	@lastChangeOfUser datetime=null,
	@lastcalllogUpdate bit=0
AS
BEGIN
--sp_getOfflineCallLog '924171e1-d3bb-4de6-b09b-ed451b5a96f8','2024-12-01',1
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	select * from (
	SELECT Id, ToUserId, Duration, IsAnswer, CreatedDate, UserId, IsVideo
	FROM     CallLog
	where (UserId=@uid or ToUserId=@uid) and(@lastChangeOfUser is null or @lastChangeOfUser<CreatedDate)
	union 
	(SELECT top 1 Id, ToUserId, Duration, IsAnswer, CreatedDate, UserId, IsVideo
	FROM     CallLog
	where (UserId=@uid or ToUserId=@uid)
	order by id desc))dt
	order by id desc

END
";
        /// <summary>
        /// Guarded drop for sp_getMobileSessionByUidOrToken, run before its create script.
        /// </summary>
        public static string GetMobileSessionByUidOrTokenSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getMobileSessionByUidOrToken')  
DROP PROCEDURE sp_getMobileSessionByUidOrToken  
";

        public static string GetMobileSessionByUidOrTokenSP => @"
Create PROCEDURE sp_getMobileSessionByUidOrToken
	-- Add the parameters for the stored procedure here
	@userid char(36)=null,
	@tokendata uniqueidentifier=null
AS
BEGIN
--[sp_getMobileSessionByUidOrToken] @token=null
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	select * from MobileSessionData with(nolock)
	where 
	(isnull(@userid,'')='' or UserId=@userid)	and 
	(@tokendata is null or Token=@tokendata)	and 
	getdate() between CreatedDate and ExpDate and isdeleted=0
END
";

        /// <summary>
        /// Guarded drop for sp_mobileLogout, run before MobileLogoutSP.
        /// </summary>
        public static string MobileLogoutSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_mobileLogout')  
DROP PROCEDURE sp_mobileLogout  
";

        public static string MobileLogoutSP => @"
CREATE PROCEDURE sp_mobileLogout 
	-- Add the parameters for the stored procedure here
	@token uniqueidentifier=null,
	@UserName nvarchar(1000)=null
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	if(@token is not null)
	begin
		update MobileSessionData
		set IsDeleted=1
		where Token=@token and userid=(select id from AspNetUsers where UserName= @UserName)

		select cast(@@ROWCOUNT as int)
		return
	end

	select cast(0 as int)

END
";

        /// <summary>
        /// Guarded drop for sp_getUserProfilePicNameAndFamily, run before its create script.
        /// </summary>
        public static string GetUserProfilePicNameAndFamilySPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getUserProfilePicNameAndFamily')  
DROP PROCEDURE sp_getUserProfilePicNameAndFamily  
";

        /// <summary>
        /// Returns the picture and name parts of one user; an unknown id gives an empty result, not
        /// an error.
        /// </summary>
        public static string GetUserProfilePicNameAndFamilySP => @"
CREATE PROCEDURE sp_getUserProfilePicNameAndFamily
	@uid nvarchar(36)
AS
BEGIN
	SET NOCOUNT ON;

	select ProfilePic,FirstName,LastName from aspnetusers with(nolock)
	where id=@uid
END
";

        /// <summary>
        /// Guarded drop for sp_getSurveyInChat, run before GetSurveyInChatSP.
        /// </summary>
        public static string GetSurveyInChatSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getSurveyInChat')  
DROP PROCEDURE sp_getSurveyInChat  
";

        public static string GetSurveyInChatSP => @"
CREATE PROCEDURE [dbo].[sp_getSurveyInChat]
	@userid varchar(36),
	@toUseridOrGroupId varchar(36)
AS
BEGIN
	-- the group's active surveys for a member, with the member's answer; then their results
	SET NOCOUNT ON;

	select s.Id,s.Question,s.Answer1,s.Answer2,s.Answer3,s.Answer4,s.Answer5,s.Answer6,s.CountOfAnswer,s.ShowResultToUser,
		a.AnswerIndex,cast(case when a.Id is null then 0 else 1 end as bit) IsDone
	from Survey s with(nolock)
	left join SurveyUserAnswer a with(nolock) on a.SurveyId=s.Id and a.UserId=@userid and a.IsDeleted=0
	where s.IsDeleted=0 and s.IsActive=1 and (s.StartTime is null or s.StartTime<=getdate())
	and ','+isnull(s.ToGroups,'')+',' like '%,'+@toUseridOrGroupId+',%'
	and exists(select 1 from [Group] g with(nolock) join GroupUser gu with(nolock) on gu.GroupId=g.Id
		where cast(g.GroupUniqueeId as varchar(36))=@toUseridOrGroupId and gu.GroupUserId=@userid and g.IsDeleted=0 and gu.IsDeleted=0)
	order by s.Id

	select s.Id SurveyId,
		cast(sum(case when a.AnswerIndex=1 then 1 else 0 end) as int) FirstRes,
		cast(sum(case when a.AnswerIndex=2 then 1 else 0 end) as int) SecondRes,
		cast(sum(case when a.AnswerIndex=3 then 1 else 0 end) as int) ThirdRes,
		cast(sum(case when a.AnswerIndex=4 then 1 else 0 end) as int) FourthRes,
		cast(sum(case when a.AnswerIndex=5 then 1 else 0 end) as int) FifthRes,
		cast(sum(case when a.AnswerIndex=6 then 1 else 0 end) as int) SixthRes,
		cast(count(a.Id) as int) CountAll
	from Survey s with(nolock)
	left join SurveyUserAnswer a with(nolock) on a.SurveyId=s.Id and a.IsDeleted=0
	where s.IsDeleted=0 and s.IsActive=1 and (s.StartTime is null or s.StartTime<=getdate())
	and (s.ShowResultToUser=1 or s.UserId=@userid)
	and ','+isnull(s.ToGroups,'')+',' like '%,'+@toUseridOrGroupId+',%'
	and exists(select 1 from [Group] g with(nolock) join GroupUser gu with(nolock) on gu.GroupId=g.Id
		where cast(g.GroupUniqueeId as varchar(36))=@toUseridOrGroupId and gu.GroupUserId=@userid and g.IsDeleted=0 and gu.IsDeleted=0)
	group by s.Id
END
";

        /// <summary>
        /// This procedure is named SetSurveyResult, without the sp_ prefix. The name in the check
        /// and in the DROP must stay identical to the one SetSurveyResultSP creates.
        /// </summary>
        public static string SetSurveyResultSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'SetSurveyResult')  
DROP PROCEDURE SetSurveyResult  
";

        /// <summary>
        /// An unknown, deleted or inactive survey, or an existing undeleted answer by the user,
        /// makes the call insert nothing. No result set is returned in either case.
        /// </summary>
        public static string SetSurveyResultSP => @"
CREATE PROCEDURE [dbo].[SetSurveyResult]
	@uid varchar(36),
	@surveyId int,
	@choiceIndex int
AS
BEGIN
	-- a user answers an active survey once
	SET NOCOUNT ON;

	if(exists(select 1 from Survey with(nolock) where Id=@surveyId and IsDeleted=0 and IsActive=1)
		and not exists(select 1 from SurveyUserAnswer with(nolock) where SurveyId=@surveyId and UserId=@uid and IsDeleted=0))
		insert into SurveyUserAnswer(SurveyId,AnswerIndex,UserId,IsDeleted,CreatedDate)
		values(@surveyId,@choiceIndex,@uid,0,getdate())
END
";

        /// <summary>
        /// Guarded drop for sp_getSurveysResult, run before GetSurveysResultSP.
        /// </summary>
        public static string GetSurveysResultSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getSurveysResult')  
DROP PROCEDURE sp_getSurveysResult  
";

        public static string GetSurveysResultSP => @"
CREATE PROCEDURE [dbo].[sp_getSurveysResult]
	@uid varchar(36)=null,
	@surveyId int
AS
BEGIN
	-- the survey, then each answer with who gave it (when results are shown to users, or to its creator or an administrator)
	SET NOCOUNT ON;

	select Id,IsActive,ShowResultToUser,Question,Title,UserId,Answer1,Answer2,Answer3,Answer4,Answer5,Answer6,CountOfAnswer
	from Survey with(nolock)
	where Id=@surveyId and IsDeleted=0

	select a.AnswerIndex,u.PersonnelNo,isnull(u.FirstName,'')+' '+isnull(u.LastName,'') FullName,a.CreatedDate
	from SurveyUserAnswer a with(nolock)
	join Survey s with(nolock) on s.Id=a.SurveyId
	join AspNetUsers u with(nolock) on u.Id=a.UserId
	where a.SurveyId=@surveyId and a.IsDeleted=0 and s.IsDeleted=0
	and (s.ShowResultToUser=1 or s.UserId=@uid or exists(select 1 from AspNetUserRoles ur with(nolock)
		join AspNetRoles r with(nolock) on r.Id=ur.RoleId where ur.UserId=@uid and r.Name='Administrator'))
	order by a.Id
END
";

        /// <summary>
        /// Guarded drop for sp_getSurveys, run before GetSurveysSP.
        /// </summary>
        public static string GetSurveysSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getSurveys')  
DROP PROCEDURE sp_getSurveys  
";

        /// <summary>
        /// Returns every undeleted survey with all its columns, newest id first, regardless of who
        /// asks; it takes no parameters.
        /// </summary>
        public static string GetSurveysSP => @"
CREATE PROCEDURE [dbo].[sp_getSurveys]
AS
BEGIN
	SET NOCOUNT ON;

	select * from Survey with(nolock)
	where IsDeleted=0
	order by Id desc
END
";

        /// <summary>
        /// Guarded drop for sp_getUserSurveys, run before GetUserSurveysSP.
        /// </summary>
        public static string GetUserSurveysSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getUserSurveys')  
DROP PROCEDURE sp_getUserSurveys  
";

        /// <summary>
        /// Only undeleted rows are returned, newest first; inactive surveys are included.
        /// </summary>
        public static string GetUserSurveysSP => @"
CREATE PROCEDURE [dbo].[sp_getUserSurveys]
	@uid varchar(36)
AS
BEGIN
	-- the surveys the user made, to edit them
	SET NOCOUNT ON;

	select * from Survey with(nolock)
	where UserId=@uid and IsDeleted=0
	order by Id desc
END
";

        /// <summary>
        /// These names keep the spelling 'Survay'. The drop check matches names exactly, so
        /// renaming only the create script would leave the old procedure in place.
        /// </summary>
        public static string AddEditSurvaySPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_addEditSurvay')  
DROP PROCEDURE sp_addEditSurvay  
";

        public static string AddEditSurvaySP => @"
CREATE PROCEDURE [dbo].[sp_addEditSurvay]
	@Id int,
	@uid varchar(36),
	@Title nvarchar(4000),
	@Question nvarchar(4000),
	@Answer1 nvarchar(4000),
	@Answer2 nvarchar(4000),
	@Answer3 nvarchar(4000),
	@Answer4 nvarchar(4000),
	@Answer5 nvarchar(4000),
	@Answer6 nvarchar(4000),
	@CountOfAnswer int,
	@ShowResultToUser bit,
	@IsActive bit,
	@StartTime datetime=null,
	@EndTime datetime=null,
	@ToGroups nvarchar(4000)
AS
BEGIN
	-- Id 0 adds a survey; otherwise the user's own survey is edited (a null StartTime keeps it)
	SET NOCOUNT ON;

	if(@Id=0)
	begin
		insert into Survey(Title,Question,Answer1,Answer2,Answer3,Answer4,Answer5,Answer6,CountOfAnswer,ShowResultToUser,IsActive,StartTime,EndTime,ToGroups,UserId,IsDeleted,CreatedDate)
		values(@Title,@Question,@Answer1,@Answer2,@Answer3,@Answer4,@Answer5,@Answer6,@CountOfAnswer,@ShowResultToUser,@IsActive,@StartTime,@EndTime,@ToGroups,@uid,0,getdate())

		select cast(SCOPE_IDENTITY() as int)
	end
	else
	begin
		update Survey
		set Title=@Title,Question=@Question,Answer1=@Answer1,Answer2=@Answer2,Answer3=@Answer3,Answer4=@Answer4,Answer5=@Answer5,Answer6=@Answer6,
			CountOfAnswer=@CountOfAnswer,ShowResultToUser=@ShowResultToUser,IsActive=@IsActive,StartTime=isnull(@StartTime,StartTime),EndTime=@EndTime,ToGroups=@ToGroups
		where Id=@Id and UserId=@uid and IsDeleted=0

		select @Id
	end
END
";

        /// <summary>
        /// Guarded drop for sp_getAnnouncement, run before GetAnnouncementSP.
        /// </summary>
        public static string GetAnnouncementSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getAnnouncement')  
DROP PROCEDURE sp_getAnnouncement  
";

        /// <summary>
        /// Returns all undeleted announcements with every column, newest id first, with no per-user
        /// filter.
        /// </summary>
        public static string GetAnnouncementSP => @"
CREATE PROCEDURE [dbo].[sp_getAnnouncement]
	@uid varchar(36)
AS
BEGIN
	SET NOCOUNT ON;

	select * from Announcement with(nolock)
	where IsDeleted=0
	order by Id desc
END
";

        /// <summary>
        /// Guarded drop for sp_getNextAnnouncement, run before GetNextAnnouncementSP.
        /// </summary>
        public static string GetNextAnnouncementSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getNextAnnouncement')  
DROP PROCEDURE sp_getNextAnnouncement  
";

        public static string GetNextAnnouncementSP => @"
CREATE PROCEDURE [dbo].[sp_getNextAnnouncement]
	@Send bit=0
AS
BEGIN
/*
	SchaduleAnnouncement calls it twice. The first call plans its timer: every recipient row not yet pushed,
	by ShowDate, without ToUserId, and nothing is marked. The timer's call (@Send=1) marks the rows whose
	ShowDate has come as sent at @now and gets just those, with their ToUserId.
*/
	SET NOCOUNT ON;
	declare @now datetime=getdate()

	if @Send=1
		update au
		set IsSent=1,SendDate=@now
		from AnnouncementUser au
		join Announcement a on a.Id=au.AnnouncementId
		where au.IsSent=0 and au.IsSeen=0 and au.IsDeleted=0 and a.IsDeleted=0 and a.ShowDate<=@now

	select a.Id,a.CreatedDate,a.UserId,a.Title,a.MessegeBody,a.DurationInSecond,a.IsFile,a.ShowDate,
		case when @Send=1 then au.ToUserId end ToUserId,au.AnnouncementId,newid() GuidKey
	from AnnouncementUser au
	join Announcement a on a.Id=au.AnnouncementId
	where au.IsSeen=0 and au.IsDeleted=0 and a.IsDeleted=0
	and ((@Send=0 and au.IsSent=0) or (@Send=1 and au.IsSent=1 and au.SendDate=@now))
	order by a.ShowDate
END
";

        /// <summary>
        /// Guarded drop for sp_getReactionReport, run before GetReactionReportSP.
        /// </summary>
        public static string GetReactionReportSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getReactionReport')  
DROP PROCEDURE sp_getReactionReport  
";

        public static string GetReactionReportSP => @"
CREATE PROCEDURE [dbo].[sp_getReactionReport]
	@uid varchar(36),
	@messid int
AS
BEGIN
	-- who reacted to a message, and with what
	SET NOCOUNT ON;

	select mr.CreatedDate,mr.Reaction EmjName,isnull(u.FirstName,'')+' '+isnull(u.LastName,'') FullName,u.ProfilePic
	from MessageReaction mr with(nolock)
	join AspNetUsers u with(nolock) on u.Id=mr.UserId
	where mr.MessegeAccessId=@messid and mr.IsDeleted=0
	order by mr.Id desc
END
";

        /// <summary>
        /// Guarded drop for sp_sendEmoji, run before SendEmojiSP.
        /// </summary>
        public static string SendEmojiSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_sendEmoji')  
DROP PROCEDURE sp_sendEmoji  
";

        public static string SendEmojiSP => @"
CREATE PROCEDURE [dbo].[sp_sendEmoji]
	@uid varchar(36),
	@messid int,
	@emj nvarchar(100)
AS
BEGIN
	-- adds the user's reaction to a message, removes it when the same one is sent again, or changes it;
	-- returns the message's sender
	SET NOCOUNT ON;
	declare @reactionId int=(select top 1 Id from MessageReaction with(nolock) where MessegeAccessId=@messid and UserId=@uid and IsDeleted=0 order by Id desc)

	if(@reactionId is null)
		insert into MessageReaction(MessegeAccessId,Reaction,UserId,IsDeleted,CreatedDate,LastChange)
		values(@messid,@emj,@uid,0,getdate(),getdate())
	else if(exists(select 1 from MessageReaction with(nolock) where Id=@reactionId and Reaction=@emj))
		update MessageReaction set IsDeleted=1,LastChange=getdate() where Id=@reactionId
	else
		update MessageReaction set Reaction=@emj,LastChange=getdate() where Id=@reactionId

	select cast(UserId as varchar(36)) UserId from MessageAccess with(nolock) where Id=@messid
END
";

        /// <summary>
        /// Guarded drop for sp_getContactEmoji, run before GetContactEmojiSP.
        /// </summary>
        public static string GetContactEmojiSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getContactEmoji')  
DROP PROCEDURE sp_getContactEmoji  
";

        public static string GetContactEmojiSP => @"
CREATE PROCEDURE [dbo].[sp_getContactEmoji]
	@uid varchar(36),
	@selecteduserid varchar(36)
AS
BEGIN
	-- the reactions on the messages of a conversation with a user, or of a group the user is in
	SET NOCOUNT ON;

	select mr.Reaction Emoji,mr.UserId,cast(case when mr.UserId=@uid then 1 else 0 end as bit) IsSender,mr.MessegeAccessId MessageAccessId
	from MessageReaction mr with(nolock)
	join MessageAccess ma with(nolock) on ma.Id=mr.MessegeAccessId and ma.IsDeleted=0
	where mr.IsDeleted=0 and ((ma.UserId=@uid and ma.ToUser=@selecteduserid) or (ma.UserId=@selecteduserid and ma.ToUser=@uid)
		or (ma.ToUser=@selecteduserid and exists(select 1 from [Group] g with(nolock) join GroupUser gu with(nolock) on gu.GroupId=g.Id
			where cast(g.GroupUniqueeId as varchar(36))=@selecteduserid and gu.GroupUserId=@uid and g.IsDeleted=0 and gu.IsDeleted=0)))
	order by mr.Id
END
";

        /// <summary>
        /// Guarded drop for sp_getOfflineNotification, run before GetOfflineNotificationSP.
        /// </summary>
        public static string GetOfflineNotificationSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getOfflineNotification')  
DROP PROCEDURE sp_getOfflineNotification  
";

        /// <summary>
        /// A notification counts when it has at least one undeleted access row for the user. EXISTS
        /// keeps one row per notification however many access rows match. The date is compared with
        /// CreatedDate, so a later change to seen state does not send the row again.
        /// </summary>
        public static string GetOfflineNotificationSP => @"
CREATE PROCEDURE [dbo].[sp_getOfflineNotification]
	@uid varchar(36),
	@lastChangeOfUser datetime=null
AS
BEGIN
	-- mobile sync: the user's notifications since a date
	SET NOCOUNT ON;

	select n.Id,n.CreatedDate,n.MessageBody,n.LinkUrl,n.IsWindow
	from Notification n with(nolock)
	where n.IsDeleted=0 and (@lastChangeOfUser is null or n.CreatedDate>@lastChangeOfUser)
	and exists(select 1 from NotificationAccess na with(nolock) where na.NotificationId=n.Id and na.ToUserId=@uid and na.IsDeleted=0)
	order by n.Id
END
";

        /// <summary>
        /// Guarded drop for sp_getOfflineMessageReactions, run before GetOfflineMessageReactionsSP.
        /// </summary>
        public static string GetOfflineMessageReactionsSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getOfflineMessageReactions')  
DROP PROCEDURE sp_getOfflineMessageReactions  
";

        /// <summary>
        /// Removed reactions come with IsDeleted 1. LastChange is the date compared; sp_sendEmoji
        /// sets it on every insert, removal and change. Reactions in a group count only while the
        /// user is an active member there.
        /// </summary>
        public static string GetOfflineMessageReactionsSP => @"
CREATE PROCEDURE [dbo].[sp_getOfflineMessageReactions]
	@uid varchar(36),
	@lastChangeOfUser datetime=null
AS
BEGIN
	-- mobile sync: reactions added, changed or removed since a date on the user's messages and groups
	SET NOCOUNT ON;

	select mr.Id,mr.CreatedDate,mr.IsDeleted,mr.UserId,mr.MessegeAccessId,mr.Reaction
	from MessageReaction mr with(nolock)
	join MessageAccess ma with(nolock) on ma.Id=mr.MessegeAccessId
	where (@lastChangeOfUser is null or mr.LastChange>@lastChangeOfUser)
	and (ma.UserId=@uid or ma.ToUser=@uid or exists(select 1 from [Group] g with(nolock) join GroupUser gu with(nolock) on gu.GroupId=g.Id
		where cast(g.GroupUniqueeId as varchar(36))=ma.ToUser and gu.GroupUserId=@uid and g.IsDeleted=0 and gu.IsDeleted=0))
	order by mr.Id
END
";

        /// <summary>
        /// Guarded drop for sp_getOfflineSurveys, run before GetOfflineSurveysSP.
        /// </summary>
        public static string GetOfflineSurveysSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getOfflineSurveys')  
DROP PROCEDURE sp_getOfflineSurveys  
";

        /// <summary>
        /// A survey counts when it was created, starts, or was answered by the user after the date;
        /// a null date returns all of them. Group membership uses the same comma-wrapped ToGroups
        /// match as sp_getSurveyInChat, so id 'B' matches ',A,B,' only as a whole entry. An
        /// unanswered survey gives AnswerIndex 0 rather than null, with IsDone 0.
        /// </summary>
        public static string GetOfflineSurveysSP => @"
CREATE PROCEDURE [dbo].[sp_getOfflineSurveys]
	@uid varchar(36),
	@lastChangeOfUser datetime=null
AS
BEGIN
	-- mobile sync: active surveys of the user's groups (or made by the user) new or answered since a date
	SET NOCOUNT ON;

	select s.*,isnull(a.AnswerIndex,0) AnswerIndex,cast(case when a.Id is null then 0 else 1 end as bit) IsDone
	from Survey s with(nolock)
	left join SurveyUserAnswer a with(nolock) on a.SurveyId=s.Id and a.UserId=@uid and a.IsDeleted=0
	where s.IsDeleted=0 and s.IsActive=1
	and (@lastChangeOfUser is null or s.CreatedDate>@lastChangeOfUser or s.StartTime>@lastChangeOfUser or a.CreatedDate>@lastChangeOfUser)
	and (s.UserId=@uid or exists(select 1 from [Group] g with(nolock) join GroupUser gu with(nolock) on gu.GroupId=g.Id
		where gu.GroupUserId=@uid and g.IsDeleted=0 and gu.IsDeleted=0 and ','+isnull(s.ToGroups,'')+',' like '%,'+cast(g.GroupUniqueeId as varchar(36))+',%'))
	order by s.Id
END
";

        /// <summary>
        /// Guarded drop for sp_getOfflineSurveyResults, run before GetOfflineSurveyResultsSP.
        /// </summary>
        public static string GetOfflineSurveyResultsSPExist => @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'sp_getOfflineSurveyResults')  
DROP PROCEDURE sp_getOfflineSurveyResults  
";

        /// <summary>
        /// The inner join to answers means a survey with no answers gives no row. A survey with any
        /// answer newer than the date returns counts over all its answers, not only the new ones.
        /// Example: answers at indexes 1, 1 and 3 give FirstRes 2, ThirdRes 1 and CountAll 3. A
        /// null date accepts every survey that has at least one answer.
        /// </summary>
        public static string GetOfflineSurveyResultsSP => @"
CREATE PROCEDURE [dbo].[sp_getOfflineSurveyResults]
	@uid varchar(36),
	@lastChangeOfUser datetime=null
AS
BEGIN
	-- mobile sync: answer counts of the surveys above whose results the user may see, answered since a date
	SET NOCOUNT ON;

	select s.Id SurveyId,
		cast(sum(case when a.AnswerIndex=1 then 1 else 0 end) as int) FirstRes,
		cast(sum(case when a.AnswerIndex=2 then 1 else 0 end) as int) SecondRes,
		cast(sum(case when a.AnswerIndex=3 then 1 else 0 end) as int) ThirdRes,
		cast(sum(case when a.AnswerIndex=4 then 1 else 0 end) as int) FourthRes,
		cast(sum(case when a.AnswerIndex=5 then 1 else 0 end) as int) FifthRes,
		cast(sum(case when a.AnswerIndex=6 then 1 else 0 end) as int) SixthRes,
		cast(count(a.Id) as int) CountAll
	from Survey s with(nolock)
	join SurveyUserAnswer a with(nolock) on a.SurveyId=s.Id and a.IsDeleted=0
	where s.IsDeleted=0 and s.IsActive=1 and (s.ShowResultToUser=1 or s.UserId=@uid)
	and exists(select 1 from SurveyUserAnswer n with(nolock) where n.SurveyId=s.Id and n.IsDeleted=0 and (@lastChangeOfUser is null or n.CreatedDate>@lastChangeOfUser))
	and (s.UserId=@uid or exists(select 1 from [Group] g with(nolock) join GroupUser gu with(nolock) on gu.GroupId=g.Id
		where gu.GroupUserId=@uid and g.IsDeleted=0 and gu.IsDeleted=0 and ','+isnull(s.ToGroups,'')+',' like '%,'+cast(g.GroupUniqueeId as varchar(36))+',%'))
	group by s.Id
END
";

        /// <summary>
        /// Backfills MessageFileHelper for up to ten file messages that have none yet, giving each
        /// a new FileUniqueId. The extension comes from after the last dot of the whole body. For
        /// 'a.b.pdf', the reverse is 'fdp.b.a', its first dot is at position 4, and the left 3
        /// characters reversed give 'pdf', so the extension is '.pdf'. The left join with mfh.id
        /// null picks only messages without a helper row, so repeated runs move on to the next ten
        /// until none remain. Unlike sp_addMess, it does not cut the body at '||'.
        /// </summary>
        public static string insert_msh_not_exists => @"
insert into MessageFileHelper (MessegeId,FileUniqueId,Extension,isdeleted)--values(@messId,newid(), @ext)
select top 10 m.id, newid(),'.'+reverse(left(reverse(body), charindex('.', reverse(body)) - 1)),0
from Message m
left join MessageFileHelper mfh on mfh.MessegeId=m.id
where IsFile=1 and mfh.id is null
";
    }
}
