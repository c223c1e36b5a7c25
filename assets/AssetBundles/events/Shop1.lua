-- お店 (ShopTable の店1): かばんのボタンで店を出るまで開く
return function()
	event:mes("いらっしゃい！")
	coroutine.yield()
	event:shop(1)
	coroutine.yield()
	event:mes("またどうぞ。")
	coroutine.yield()
end
