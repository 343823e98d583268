using System.Net;
using System.Text;
using System.Text.Json;
using IracingTelemetry.Models;
using IracingTelemetry.Services;

namespace IracingTelemetry.Overlay;

/// <summary>
/// Локальная страница для источника «Браузер» в OBS: http://localhost:{port}/ показывает скорость,
/// передачу, газ/тормоз, время круга и дельту; страница опрашивает /data ~10 раз в секунду.
/// </summary>
public sealed class StreamOverlayServer : IDisposable
{
    private HttpListener? _listener;
    /// <summary>Последние значения в JSON; пишет поток телеметрии, читает поток сервера.</summary>
    private volatile byte[] _data = Encode(new TelemetrySample(), null);

    public bool IsRunning => _listener?.IsListening == true;

    public void Start(int port)
    {
        Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        _listener = listener;
        _ = Serve(listener);
        Log.Info($"OBS-оверлей: http://localhost:{port}/");
    }

    public void Stop()
    {
        var l = _listener;
        _listener = null;
        if (l == null) return;
        try { l.Stop(); l.Close(); } catch { }
    }

    public void Dispose() => Stop();

    public void Push(TelemetrySample sample, double? delta) => _data = Encode(sample, delta);

    private static byte[] Encode(TelemetrySample s, double? delta) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        speed = (int)Math.Round(s.Speed * 3.6),
        gear = s.Gear,
        throttle = Math.Clamp(s.Throttle, 0f, 1f),
        brake = Math.Clamp(s.Brake, 0f, 1f),
        lapTime = LapData.FormatLapTime(s.LapCurrentLapTime),
        delta,
    });

    private async Task Serve(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { break; } // остановлен
            try
            {
                var path = ctx.Request.Url?.AbsolutePath ?? "/";
                byte[] body;
                if (path == "/data") { body = _data; ctx.Response.ContentType = "application/json"; }
                else if (path == "/") { body = Encoding.UTF8.GetBytes(Page); ctx.Response.ContentType = "text/html; charset=utf-8"; }
                else { body = Array.Empty<byte>(); ctx.Response.StatusCode = 404; }
                ctx.Response.Headers["Cache-Control"] = "no-store";
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
            catch (Exception ex) { Log.Error("OBS-оверлей: ошибка ответа", ex); }
        }
    }

    private const string Page = """
<!doctype html>
<html lang="ru"><head><meta charset="utf-8"><title>IracingTelemetry</title>
<style>
body{margin:0;background:transparent;font-family:Segoe UI,sans-serif;color:#E6E9EE}
.p{display:inline-flex;gap:14px;align-items:center;background:#0B0D10B4;border:1px solid #2A3038;border-radius:8px;padding:8px 12px}
.big{font-size:34px;font-weight:700}.m{color:#8A93A0;font-size:13px}
.bar{width:14px;height:60px;background:#171B21;display:flex;align-items:flex-end}
.bar i{display:block;width:100%}#th i{background:#35D17E}#br i{background:#E64650}
</style></head><body>
<div class="p">
<div id="th" class="bar"><i></i></div><div id="br" class="bar"><i></i></div>
<div><div class="big" id="gear">N</div><div class="m"><span id="speed">0</span> км/ч</div></div>
<div><div class="big" id="delta">--.--</div><div class="m" id="lap">--:--.---</div></div>
</div>
<script>
async function tick(){
 try{
  const d=await (await fetch('/data',{cache:'no-store'})).json();
  document.getElementById('speed').textContent=d.speed;
  document.getElementById('gear').textContent=d.gear==0?'N':d.gear<0?'R':d.gear;
  document.querySelector('#th i').style.height=(d.throttle*100)+'%';
  document.querySelector('#br i').style.height=(d.brake*100)+'%';
  document.getElementById('lap').textContent=d.lapTime;
  const el=document.getElementById('delta');
  el.textContent=d.delta==null?'--.--':(d.delta>=0?'+':'')+d.delta.toFixed(2);
  el.style.color=d.delta==null?'#8A93A0':d.delta< -0.02?'#35D17E':d.delta>0.02?'#E64650':'#E6E9EE';
 }catch(e){}
}
setInterval(tick,100);tick();
</script></body></html>
""";
}
