// 내용 스크립트와 팝업의 요청을 PRISAVIO Pass (네이티브 호스트) 에 넘기고 답을 돌려줘요
const HOST = 'com.bratavan.prilenix';

chrome.runtime.onMessage.addListener((msg, sender, reply) => {
  if (!msg || !msg.action) return false;
  chrome.runtime.sendNativeMessage(HOST, msg, res => {
    if (chrome.runtime.lastError) reply({ ok: false, error: chrome.runtime.lastError.message });
    else reply(res || { ok: false, error: 'PRISAVIO Pass 가 답하지 않았어요' });
  });
  return true;
});
