// The chat page (Home/Index) over HomeController's actions and ConnectionHub; the bio form of Home/Profile.
$(function () {
    $('#bio').on('submit', function (e) {
        e.preventDefault();
        $.ajax({ url: '/Home/SetBio', type: 'POST', contentType: 'application/json', data: JSON.stringify({ Bio: $('#bioText').val() }) })
            .done(function (r) { $('#bioSaved').text(r.success ? 'Saved' : 'Not saved'); });
    });

    var chat = $('#chat');
    if (!chat.length) return;
    var me = chat.data('user'), current = null, replyId = '', editId = '', forwardId = '';
    var hub = new signalR.HubConnectionBuilder().withUrl('/ConnectionHub').withAutomaticReconnect().build();

    function guid() { return 'xxxxxxxx-xxxx-4xxx-yxxx-xxxxxxxxxxxx'.replace(/[xy]/g, function () { return (Math.random() * 16 | 0).toString(16); }); }
    function same(a, b) { return String(a || '').toLowerCase() === String(b || '').toLowerCase(); }
    function decode(s) { var t = document.createElement('textarea'); t.innerHTML = s || ''; return t.value; }
    function contact(id) { return $('#contacts li').filter(function () { return same($(this).data('id'), id); }); }
    // Notifications and announcements carry the admin's HTML, with a {Understand} place for the button that closes them (as Index.cshtml shows them).
    function notice(html, link) {
        var ok = '<button type="button" class="understand">OK</button>';
        var li = $('<li>').html(html.indexOf('{Understand}') < 0 ? html + ' ' + ok : html.split('{Understand}').join(ok));
        if (link) li.append(' ', $('<a>').attr('href', link).text(link));
        $('#notifications').prepend(li);
    }
    $('#notifications').on('click', '.understand', function () { $(this).closest('li').remove(); });

    // Puts a contact (or group) in the list if it is missing; returns its item.
    function addContact(id, name, group) {
        var li = contact(id);
        if (li.length) return li;
        li = $('<li>').attr('data-id', id).attr('data-group', group ? 'true' : '')
            .append($('<a href="#" class="open">').text(name), ' <span class="online"></span> <span class="last"></span> unread: <span class="unread">0</span>');
        $('#contacts').prepend(li);
        if (!name && !group) $.get('/Home/GetUserSimpleByUid', { uid: id }).done(function (u) { li.find('.open').text(u.name); });
        return li;
    }

    function fileLink(name) { return '/Home/GetFile?fileType=up&fileName=' + encodeURIComponent(name); }

    function render(m) {
        var body = decode(m.body), li = $('<li>').attr('data-id', m.id), note = '';
        var cut = body.indexOf(',;,');
        if (cut >= 0) {
            note = body.substring(0, cut);
            note = note.indexOf('FF>>') === 0 ? 'forwarded from ' + note.substring(4).split(',@,')[0] : 'reply to: ' + note;
            body = body.substring(cut + 3);
        }
        var announcement = body.indexOf('@@@announcementData:') === 0;
        if (announcement) { note = 'announcement'; body = body.replace(/^@@@announcementData:[^:]*:/, '').replace('{Understand}', ''); }
        li.append($('<small>').text((m.isReciver ? 'me' : m.grpContactName || current.name) + ', ' + m.createdDate + (note ? ', ' + note : '') + ': '));
        if (m.isFile) {
            var parts = body.split('||'), name = parts[0];
            var link = $('<a>').attr('href', fileLink(name)).text(name);
            if (/\.(jpg|jpeg|bmp|png|gif|tiff|pdf|doc|docx)$/i.test(name)) link.prepend($('<img>').attr('src', fileLink(name) + '&th=true').attr('alt', ''), ' ');
            li.append(link, parts[1] ? $('<span>').text(' ' + parts[1]) : '');
            if (/\.(mp3|aac|amr|ogg|oga|wav|webm)$/i.test(name)) li.append(' ', $('<audio controls>').attr('src', fileLink(name)));
        } else {
            li.append(announcement ? $('<span>').html(body) : $('<span>').text(body));
        }
        if (m.isReciver) li.append(' ' + (m.isSeen ? '(seen)' : m.isDevilerd ? '(delivered)' : ''));
        if (m.id > 0) {
            li.append(' ', $('<a href="#">reply</a>').on('click', function () { replyId = m.id; editId = ''; pending('Replying to ' + body); return false; }));
            li.append(' ', $('<a href="#">forward</a>').on('click', function () { forwardId = m.id; pending('Forwarding; open a chat and press Send'); return false; }));
            if (m.isReciver && !m.isFile) li.append(' ', $('<a href="#">edit</a>').on('click', function () { editId = m.id; replyId = ''; $('#text').val(body); pending('Editing'); return false; }));
            if (m.isReciver) li.append(' ', $('<a href="#">delete</a>').on('click', function () { $.post('/Home/DelMess', { messid: m.id }).done(load); return false; }));
            li.append(' ', $('<a href="#">react</a>').on('click', function () { react(m.id); return false; }), ' <span class="reactions"></span> ');
            li.append($('<a href="#">reactions</a>').on('click', function () { show('/Home/ReactionReport', { messageAccessId: m.id }, function (x) { return x.fullName + ': ' + x.emjName + ', ' + x.createdDate; }); return false; }));
            if (m.isReciver && current.group) li.append(' ', $('<a href="#">seen by</a>').on('click', function () { show('/Home/GetSeenListMess', { messId: m.id }, function (x) { return x.name + ', ' + x.createdDate; }); return false; }));
        }
        return li;
    }

    function pending(text) { $('#pending').text(text || ''); }

    function load() {
        return $.post('/Home/GetContactMessage', { minId: '0', contactId: current.id, IsGroup: current.group }).done(function (list) {
            $('#messages').empty().append($.map($.isArray(list) ? list.slice(0, 20).reverse() : [], render));
        }).done(reactions);
    }

    function open(id, name, group) {
        current = { id: id, name: name, group: !!group };
        replyId = editId = '';
        pending(forwardId ? 'Forwarding; press Send' : '');
        $('#contactName').text(name);
        $('#profile').attr('href', '/Home/Profile?uid=' + encodeURIComponent(id) + '&IsGroup=' + current.group);
        $('#conversation').prop('hidden', false);
        addContact(id, name, group).find('.unread').text('0');
        load().done(function (list) {
            $.post('/Home/SeenMessege', { contactId: id });
            if (current.group) return hub.invoke('SeenMessegeForGroup', guid(), 'all', 'all', id);
            var last = $.grep($.isArray(list) ? list : [], function (m) { return !m.isReciver && m.id > 0; })[0];
            if (last) hub.invoke('SeenMessege', guid(), String(last.id), id);
        });
        extras();
    }

    // Tells the other side, in the body format HubOnBackend uses: <CreatedDate>;;;<UserId>;;;<body>;;;<Id>;;;
    function announce(m, text) {
        var body = (m ? m.createdDate : new Date().toISOString()) + ';;;' + me + ';;;' + text + ';;;' + (m ? m.id : '') + ';;;';
        contact(current.id).find('.last').text(text);
        return current.group ? hub.invoke('SendMessageToGroup', guid(), current.id, body) : hub.invoke('SendMessage', guid(), current.id, body);
    }

    function sent(list, text) {
        replyId = editId = forwardId = '';
        pending();
        load().done(function (all) {
            var m = $.grep($.isArray(list) && list.length ? list : all, function (x) { return x.isReciver && x.id > 0; })[0];
            announce(m, text);
        });
    }

    $('#send').on('submit', function (e) {
        e.preventDefault();
        var text = $('#text').val();
        if (!current || (!text && !forwardId)) return;
        $.post('/Home/sendMess', { mess: text, contactId: current.id, replyId: replyId, forwardId: forwardId, editId: editId })
            .done(function (list) { $('#text').val(''); sent(list, text || 'forwarded message'); });
    });

    $('#upload').on('submit', function (e) {
        e.preventDefault();
        if (!current) return;
        var data = new FormData(this);
        data.append('contactId', current.id);
        data.append('replyId', replyId);
        $.ajax({ url: '/Home/UploadFiles', type: 'POST', data: data, processData: false, contentType: false })
            .done(function (name) { e.target.reset(); sent(null, name); });
    });

    $('#chat').on('click', '.open', function () {
        var li = $(this).closest('li');
        open(li.data('id'), $(this).text(), li.data('group'));
        return false;
    });

    $('#openContact').on('click', function () {
        var o = $('#allContacts option:selected');
        if (o.length) open(o.val(), o.text(), o.data('group'));
    });

    $('#status').on('change', function () { $.post('/Home/SetStatus', { status: this.value }); });

    $('#createGroup').on('submit', function (e) {
        e.preventDefault();
        $.post(this.action, $(this).serialize()).done(function () { location.reload(); });
    });

    $.get('/Home/AllContact').done(function (list) {
        $.each(list || [], function (i, u) {
            $('#allContacts').append($('<option>').val(u.id).text(u.name).attr('data-group', u.isGroup ? 'true' : ''));
            if (!u.isGroup) $('#createGroup select').append($('<option>').val(u.id).text(u.name));
        });
    });

    function received(group, message, from) {
        var parts = decode(message).split(';;;');
        if (parts[0].indexOf('customNotif:') === 0) { notice(parts[2], parts[4]); return; }
        var text = parts[2] || '', sender = parts[1], id = group || sender;
        if (text.indexOf('@@@announcementData:') === 0) {
            notice(text.replace(/^@@@announcementData:[^:]*:/, ''));
            text = 'announcement';
        } else if (same(sender, me)) return;
        if (current && same(current.id, id)) {
            load();
            if (!group) hub.invoke('SeenMessege', guid(), parts[3], sender);
            return;
        }
        var li = addContact(id, '', !!group);
        if (group && !li.find('.open').text()) li.find('.open').text(group);
        li.find('.last').text((from ? from + ': ' : '') + text);
        li.find('.unread').text(+li.find('.unread').text() + 1);
        if (text !== 'announcement') notice($('<span>').text('New message' + (from ? ' from ' + from : '')).html());
    }

    hub.on('ReceiveMessage', function (g, message) { received(null, message); });
    hub.on('ReceiveMessageFromGroup', function (g, group, message, who) { received(group, message, decode(who).split(';')[0]); });
    hub.on('OnSeenMess', function () { if (current && !current.group) load(); });
    hub.on('OnSeenMessForGroup', function (g, group) { if (current && same(current.id, group)) load(); });
    hub.on('UpdateUserList', function (json) {
        var users = JSON.parse(json || '[]');
        $('#contacts li').each(function () {
            var id = $(this).data('id');
            $(this).find('.online').text(users.some(function (u) { return same(u.userId, id); }) ? '(online)' : '');
        });
    });
    hub.on('OnPong', function () { });

    // Calls over ConnectionHub. Each link (two browsers, keyed by the hub's call id) is one RTCPeerConnection;
    // the offer, the answer and the ICE candidates go as JSON through SendSignal / ReceiveSignal.
    var call = null, ring = null, screen = null, links = {}, signals = Promise.resolve();
    function callState(text) { $('#callState').text(text || ''); }
    function begin(video, id, to, first) {
        return navigator.mediaDevices.getUserMedia({ audio: true, video: video }).then(function (s) {
            call = { id: id, to: to, first: first, stream: s };
            callState('In call');
            $('#inCall').prop('hidden', false);
        });
    }
    // Links carrying the call's own stream are call links; the others carry a shared screen.
    function link(id, first, stream) {
        var pc = links[id] = new RTCPeerConnection();
        pc.id = id; pc.first = first; pc.share = stream !== call.stream;
        pc.onicecandidate = function (e) { if (e.candidate) signal(pc, e.candidate); };
        pc.ontrack = function (e) { pc.video = pc.video || $('<video autoplay playsinline>').appendTo('#callMedia')[0]; pc.video.srcObject = e.streams[0]; };
        if (stream) stream.getTracks().forEach(function (t) { pc.addTrack(t, stream); });
        return pc;
    }
    function signal(pc, data) { hub.invoke('SendSignal', guid(), JSON.stringify(data), pc.id, pc.first, ''); }
    function offer(pc) { pc.createOffer().then(function (d) { return pc.setLocalDescription(d); }).then(function () { signal(pc, pc.localDescription); }); }
    function close(id) {
        var pc = links[id];
        if (!pc) return;
        pc.close(); $(pc.video).remove(); delete links[id];
        if ($.isEmptyObject(links)) stop();
    }
    function stop(text) {
        if (!call) return;
        var c = call;
        call = null;
        stopShare();
        $.each(links, close);
        c.stream.getTracks().forEach(function (t) { t.stop(); });
        $('#inCall').prop('hidden', true);
        callState(text);
    }
    // Status 1 opens the log row (caller); 2 answered or 0 not, with the duration in seconds, closes it.
    function log() { if (call.to) $.post('/Home/CallLogUpdate', { Status: call.start ? 2 : 0, ToUser: call.to, duration: call.start ? (Date.now() - call.start) / 1000 : 0 }); }
    function ringing(r, text) {
        if (call || ring) return;
        ring = r; r.user = JSON.parse(r.json); callState();
        $('#incoming').prop('hidden', false).find('span').text(text + ' ' + r.user.username);
    }
    function answer(accept) {
        var r = ring;
        ring = null; $('#incoming').prop('hidden', true);
        // A declined member names its own link as the call id, so the hub's CallEnded ends only that link.
        if (!accept) return hub.invoke(r.link ? 'AnswerCallNewMember' : 'AnswerCall', guid(), false, r.json, r.link || r.id);
        // A member's call id is its own link: HangUp drops the parties of the call id it is given.
        begin(r.video, r.link || r.id, r.link ? null : r.user.userId, false).then(function () {
            call.start = Date.now();
            link(call.id, false, call.stream);
            if (!r.link) return hub.invoke('AnswerCall', guid(), true, r.json, r.id);
            hub.invoke('AnswerCallNewMember', r.link, true, r.json, r.id);
            $.each(r.list, function (i, u) { var l = guid(); link(l, true, call.stream); hub.invoke('OtherMemberSendRequirement', l, u.connectionid, r.id); });
        }).catch(function (e) { callState(e.message); });
    }
    function startCall(video) {
        if (!current || current.group || call || ring) return;
        var id = guid(), name = current.name;
        begin(video, id, current.id, true).then(function () {
            callState('Calling ' + name);
            $.post('/Home/CallLogUpdate', { Status: 1, ToUser: call.to, IsVideo: video });
            hub.invoke('CallUser', id, id, call.to, video);
        }).catch(function (e) { callState(e.message); });
    }
    function stopShare() {
        if (!screen) return;
        hub.invoke('ShareScreenStoped', guid(), JSON.stringify(screen.links));
        $.each(screen.links, function (i, l) { close(l.callid); });
        screen.stream.getTracks().forEach(function (t) { t.stop(); });
        screen = null;
        $('#share').text('Share screen');
    }

    $('#audioCall').on('click', function () { startCall(false); });
    $('#videoCall').on('click', function () { startCall(true); });
    $('#accept').on('click', function () { answer(true); });
    $('#decline').on('click', function () { answer(false); });
    $('#hangUp').on('click', function () {
        if (!call) return;
        log();
        hub.invoke('HangUp', guid(), call.id, call.first);
        stop('Call ended');
    });
    $('#addMember').on('click', function () {
        var o = $('#member option:selected');
        if (call && o.length) hub.invoke('AddMember', guid(), call.id, o.data('user'), o.val());
    });
    $('#share').on('click', function () {
        if (!call || screen) return stopShare();
        navigator.mediaDevices.getDisplayMedia({ video: true }).then(function (s) {
            screen = { stream: s, links: [] };
            $.each(links, function (id, pc) { if (!pc.share && pc.peer) screen.links.push({ connectionId: pc.peer.connectionId, userid: pc.peer.userId, callid: guid() }); });
            s.getVideoTracks()[0].onended = stopShare;
            $('#share').text('Stop sharing');
            hub.invoke('SendOtherCallIdForShareScreen', guid(), JSON.stringify(screen.links));
        }).catch(function (e) { callState(e.message); });
    });

    hub.on('UpdateUserList', function (json) {
        var v = $('#member').val();
        $('#member').empty().append($.map(JSON.parse(json || '[]'), function (u) {
            return u.userId && !same(u.userId, me) ? $('<option>').val(u.connectionId).attr('data-user', u.userId).text(u.username) : null;
        }));
        if (v) $('#member').val(v);
    });
    hub.on('IncomingCall', function (g, id, json, video) { ringing({ id: id, json: json, video: video }, (video ? 'Video' : 'Audio') + ' call from'); });
    hub.on('IncomingCallAddMember', function (l, id, json, list) { ringing({ id: id, link: l, json: json, video: true, list: JSON.parse(list || '[]') }, 'Join the call of'); });
    hub.on('CallAccepted', function (g, id) {
        if (!call) return;
        call.start = Date.now();
        callState('In call');
        offer(link(id, true, call.stream));
    });
    hub.on('CallAcceptedNewMember', function (l) { if (call) offer(link(l, true, call.stream)); });
    // The member already in the call offers to the new one, so the call's own kind (audio or video) decides the media.
    hub.on('OtherMemberAddCallId', function (l) { if (call) offer(link(l, false, call.stream)); });
    hub.on('OtherMemberCallIdAdded', function () { });
    hub.on('CallDeclined', function (g, id, json, message) {
        if (call && $.isEmptyObject(links)) { log(); stop(message); } else callState(message);
    });
    hub.on('CallEnded', function (g, id, json, message) {
        if (ring && (ring.id === id || ring.link === id)) { ring = null; $('#incoming').prop('hidden', true); }
        close(id);
        callState(message);
    });
    // Signals are handled one at a time, so candidates never come before their description.
    hub.on('ReceiveSignal', function (g, id, json, s) {
        signals = signals.then(function () {
            var m = JSON.parse(s), pc = links[id] || (call && m.type === 'offer' && link(id, false));
            if (!pc) return;
            pc.peer = JSON.parse(json);
            if (m.candidate) return pc.addIceCandidate(m);
            return pc.setRemoteDescription(m).then(function () {
                if (m.type === 'offer') return pc.createAnswer().then(function (d) { return pc.setLocalDescription(d); }).then(function () { signal(pc, pc.localDescription); });
            });
        }).catch(function (e) { callState(e.message); });
    });
    hub.on('SendOtherCallIdForShareScreenAllAdded', function () {
        if (screen) $.each(screen.links, function (i, l) { offer(link(l.callid, true, screen.stream)); });
    });
    hub.on('ShareScreenStoped', function (g, id) { close(id); });
    hub.onreconnected(function () { if (call) hub.invoke('SendNewCallInfo', guid(), call.id, call.first, me); });

    // Lists (reactions, seen by, search results, members, surveys, answers, calls) show in #details: each item's text and an optional element.
    function details(list, text, element) {
        $('#details').empty().append($.map($.isArray(list) ? list : [], function (x) { return $('<li>').text(text(x) + ' ').append(element ? element(x) : ''); }));
    }
    function show(url, data, text, element) { return $.post(url, data).done(function (list) { details(list, text, element); }); }

    // The open conversation's extras: last seen of a contact, the surveys of a group.
    function extras() {
        $('#conversation .group').prop('hidden', !current.group);
        $('#conversation .private').prop('hidden', current.group);
        if (current.group) return surveys();
        $.post('/Home/UserLastSeen', { contactId: current.id }).done(function (r) { $('#lastSeen').text(r.timestampLast || 'never'); });
    }

    var mine = {};
    function reactions() {
        $.post('/Home/GetEmoji', { originalUserId: me, selectedUserId: current.id }).done(function (r) {
            $('#messages .reactions').empty();
            mine = {};
            $.each(r.data || [], function (i, e) {
                if (e.isSender) mine[e.messageAccessId] = e.emoji;
                $('#messages li[data-id="' + e.messageAccessId + '"] .reactions').append(document.createTextNode(' ' + e.emoji));
            });
        });
    }
    // sp_sendEmoji adds the reaction, removes it when it is the same again, or changes it.
    function react(id) {
        var emj = $('#emoji').val(), before = mine[id] || '';
        $.post('/Home/SendEmoji', { messid: id, emj: emj }).done(function () {
            reactions();
            hub.invoke('sendEmoji', guid(), String(id), !before ? 'add' : before === emj ? 'remove' : 'update', emj, current.id, current.group, before);
        });
    }
    hub.on('ReceiveEmoji', function (g, ids, addremup, emj, isgroup, contactId, senderId) {
        if (current && same(current.id, isgroup ? contactId : senderId)) reactions();
    });

    // GetContactMessage returns every message below minId; a page shows 20 of them.
    $('#older').on('click', function () {
        var ids = $('#messages li').map(function () { return $(this).data('id'); }).get().filter(function (id) { return id > 0; });
        if (ids.length) $.post('/Home/GetContactMessage', { minId: String(Math.min.apply(null, ids)), contactId: current.id, IsGroup: current.group }).done(function (list) {
            $('#messages').prepend($.map($.isArray(list) ? $.grep(list, function (m) { return m.id > 0; }).slice(0, 20).reverse() : [], render));
            reactions();
        });
        return false;
    });

    $('#deleteChat').on('click', function () {
        if (confirm('Delete the whole conversation?')) $.post('/Home/DeleteUserChat', { contactId: current.id }).done(load);
        return false;
    });

    $('#search').on('submit', function (e) {
        e.preventDefault();
        var key = { searchKey: $('#searchKey').val() };
        $.when($.post('/Home/GetSearchContent', key), $.post('/Home/GetAccounts', key)).done(function (found, accounts) {
            // sp_getAccounts gives a group no name and no user name; the contact list may know its name.
            function name(x) { return x.contactName || contact(x.userId).find('.open').text() || x.userName || x.companyTitle || x.userId; }
            details([].concat(found[0], accounts[0]), function (x) { return name(x) + (x.body ? ': ' + decode(x.body) : ''); }, function (x) {
                return $('<a href="#">open</a>').on('click', function () { open(x.userId, name(x), x.body ? x.isGroup : !x.userName); return false; });
            });
        });
    });

    $('#members').on('click', function () {
        show('/Home/GroupUsers', { groupId: current.id }, function (u) { return u.name; }, function (u) {
            var img = $('<img alt="">');
            $.post('/Home/GetUserPicAndName', { uid: u.id }).done(function (p) { if (p.pic) img.attr('src', p.pic); });
            return img;
        });
        return false;
    });

    $('#calls').on('click', function () {
        show('/Home/GetCall', {}, function (c) { return c.contactName + ', ' + c.createdDate + ', ' + (c.isVideo ? 'video' : 'audio') + ', ' + (c.outcall ? 'outgoing' : c.incall ? 'incoming' : 'missed') + ', ' + c.duration + ' s'; });
        return false;
    });

    // A voice message: the first click records from the microphone, the second sends the recording.
    var recorder = null;
    $('#record').on('click', function () {
        var button = $(this);
        if (recorder) return recorder.stop();
        navigator.mediaDevices.getUserMedia({ audio: true }).then(function (stream) {
            var chunks = [];
            recorder = new MediaRecorder(stream);
            recorder.ondataavailable = function (e) { chunks.push(e.data); };
            recorder.onstop = function () {
                stream.getTracks().forEach(function (t) { t.stop(); });
                recorder = null;
                button.text('Record voice');
                var data = new FormData();
                data.append('audio_data', new Blob(chunks, { type: 'audio/webm' }), 'voice.webm');
                data.append('user', current.id);
                $.ajax({ url: '/Home/VoiceRecorder', type: 'POST', data: data, processData: false, contentType: false }).done(function (list) { sent(list, 'voice message'); });
            };
            recorder.start();
            button.text('Stop and send');
        });
    });

    // A group's surveys: each choice with its count where results are shown, a button to answer, who answered what.
    var counts = ['firstRes', 'secondRes', 'thirdRes', 'fourthRes', 'fifthRes', 'sixthRes'];
    function surveys() {
        $.post('/Home/GetSurvey', { fromuser: me, selectedContact: current.id }).done(function (r) {
            $('#surveys').empty().append($.map(r.survey || [], function (s) {
                var result = $.grep(r.surveyResult || [], function (x) { return x.surveyId === s.id; })[0], li = $('<li>').text(s.question + ' ');
                for (var i = 1; i <= s.countOfAnswer; i++) li.append(choice(s, i, result), ' ');
                return li.append(answersLink(s.id));
            }));
        });
    }
    function choice(s, i, result) {
        var text = s['answer' + i] + (result ? ' (' + result[counts[i - 1]] + ')' : '') + (s.answerIndex === i ? ' - my answer' : '');
        return $('<button type="button">').text(text).prop('disabled', s.isDone).on('click', function () {
            $.post('/Home/SetSurveyResult', { surveyId: s.id, choiceIndex: i }).done(function () { hub.invoke('SelectSurveyAnswer', guid(), s.id, i, me, current.id); });
        });
    }
    function answersLink(id) {
        return $('<a href="#">who answered</a>').on('click', function () {
            $.post('/Home/SurveyUserReslt', { surveyId: id }).done(function (r) { details(r.surveyResults, function (x) { return x.fullName + ': ' + x.answer; }); });
            return false;
        });
    }
    $('#newSurvey').on('submit', function (e) {
        e.preventDefault();
        var form = this;
        $.post('/Home/AddEditSurvay', $(form).serialize() + '&ToGroups=' + encodeURIComponent(current.id)).done(function (r) {
            form.reset();
            hub.invoke('SendForNewSurvey', guid(), r.id, current.id);
        });
    });
    $('#mySurveys').on('click', function () {
        show('/Home/GetUserSurvay', {}, function (s) { return s.title + ': ' + s.question; }, function (s) { return answersLink(s.id); });
        return false;
    });
    hub.on('OnSelectSurveyAnswer', function (g, surveyId, choiceIndex, senderId, group) { if (current && same(current.id, group)) surveys(); });
    hub.on('OnGetNewSurvey', function (g, group) { if (current && same(current.id, group)) surveys(); else notice('New survey'); });

    function join() { return hub.invoke('JoinUser', guid()); }
    hub.onreconnected(join);
    hub.start().then(join).then(function () {
        if (chat.data('show')) open(chat.data('show'), chat.data('show-name'), chat.data('show-group'));
    });
    setInterval(function () {
        if (hub.state === 'Connected') hub.invoke('Ping', guid(), '__ping__');
        $.post('/Home/IsConnected');
    }, 30000);
});
