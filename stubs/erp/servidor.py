#!/usr/bin/env python3
"""Stand-in for the Sollavik ERP server: only the two calls of the print tray
(CyneTia.cs, StatusForm.cs), on loopback. Terminals, their printers and their
print jobs are kept in a JSON data file, read on each request.

    python3 stubs/erp/servidor.py [--porta 3333] dados.json
"""
import argparse
import datetime
import json
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

BASE = "/api/configuracoes/impressoras/spooler/"
trava = threading.Lock()


def terminal(dados, mac):
    for t in dados.get("terminais", []):
        if t.get("mac", "").lower() == mac.lower():
            return t
    return None


def diagnostico(dados, mac):
    t = terminal(dados, mac)
    if t is None:
        return {"equipamento": None, "agente": None, "pendentes": 0, "falhas": 0,
                "impressoras": [], "jobsRecentes": []}
    impressoras = {i["id"]: i for i in t.get("impressoras", [])}
    jobs = []
    for j in sorted(t.get("jobs", []), key=lambda j: j["dtCriacao"], reverse=True):
        imp = impressoras.get(j.get("impressora"), {})
        jobs.append(dict(j, impressoraApelido=imp.get("apelido", ""), impressoraNome=imp.get("nome", "")))
    return {
        "equipamento": {"nome": t.get("nome"), "mac": t.get("mac")},
        "agente": t.get("agente"),
        "pendentes": sum(1 for j in jobs if j["status"] not in ("CONCLUIDO", "FALHA")),
        "falhas": sum(1 for j in jobs if j["status"] == "FALHA"),
        "impressoras": list(impressoras.values()),
        "jobsRecentes": jobs,
    }


def teste(dados, mac):
    t = terminal(dados, mac)
    if t is None:
        return 404, {"erro": "Terminal não cadastrado: MAC " + mac}
    jobs = t.setdefault("jobs", [])
    agora = datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")
    ativas = [i for i in t.get("impressoras", []) if i.get("ativo")]
    for i in ativas:
        jobs.append({"id": max([j["id"] for j in jobs] + [0]) + 1, "impressora": i["id"], "dtCriacao": agora,
                     "resumo": "Página de teste", "status": "PENDENTE", "tentativas": 0,
                     "erro": None, "processadoPor": None})
    return 200, {"enfileirados": len(ativas)}


class Pedido(BaseHTTPRequestHandler):
    def responder(self, metodo):
        acao, _, mac = self.path[len(BASE):].partition("/") if self.path.startswith(BASE) else ("", "", "")
        with trava:
            with open(self.server.arquivo, encoding="utf-8") as f:
                dados = json.load(f)
            if metodo == "GET" and acao == "diagnostico":
                status, corpo = 200, diagnostico(dados, unquote(mac))
            elif metodo == "POST" and acao == "teste":
                status, corpo = teste(dados, unquote(mac))
                if status == 200:
                    with open(self.server.arquivo, "w", encoding="utf-8") as f:
                        json.dump(dados, f, ensure_ascii=False, indent=2)
            else:
                status, corpo = 404, {"erro": "Rota não encontrada: " + self.path}
        saida = json.dumps(corpo, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(saida)))
        self.end_headers()
        self.wfile.write(saida)

    def do_GET(self):
        self.responder("GET")

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.responder("POST")


if __name__ == "__main__":
    args = argparse.ArgumentParser()
    args.add_argument("--porta", type=int, default=3333)
    args.add_argument("dados")
    args = args.parse_args()
    servidor = ThreadingHTTPServer(("127.0.0.1", args.porta), Pedido)
    servidor.arquivo = args.dados
    servidor.serve_forever()
